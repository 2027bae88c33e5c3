/*
 * Computes how long a breaker or fuse takes to trip at a given arcing current, using breaker
 * records read through a Jet64Lib connection and, for adjustable breakers, a curve built by
 * PrintAdjustableCurve. The panel-level TripTime reads stored settings from the panel's element
 * info, handles manual overrides, transformer voltage scaling and the choice between feeder
 * overcurrent protection and a main breaker, then calls the document-level TripTime. That overload
 * looks up the breaker base, sends non-adjustable devices to table interpolation and adjustable
 * ones to curve intersection, and clamps the result between dMinTime and 2. Failed lookups return
 * a maximum-time value, dMaxTime or 2.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using Jet64Lib;

namespace ZallaNix
{
    public partial class TimeCurrentCurve : IDisposable
    {

        /// <summary>
        /// Shared by every table object below; ConnectToBreakerDatabase is called before any lookup
        /// in the thermal and document-level TripTime methods.
        /// </summary>
        public Jet64Lib.DBConnection dbBreakers = null;
        private bool breakerDbUpdateFailed = false;

        /// <returns>The amount of time (in seconds) that it will take the breaker to trip on thermal curve. 
        /// Will return dMaxTime if dArcingCurrent is outside the range of the thermal curve.</returns>
        public double TripTime_ThermalCurve(
            int iBreakerAmps
            , int iVoltage
            , double dArcingCurrent
            , int ixBreakerLeaf
            , int ixBreakerInst
            , double dBreakerInst
        )
        {
            if (!ConnectToBreakerDatabase()) return dMaxTime;

            tblBreakerInst breakerInst = new tblBreakerInst(dbBreakers);
            tblBreakerThermalCurve breakerThermalCurve = new tblBreakerThermalCurve(dbBreakers);
            tblBreakerTrip breakerTrip = new tblBreakerTrip(dbBreakers);
            tblBreakerLeaf breakerLeaf = new tblBreakerLeaf(dbBreakers);
            tblBreakerBase breakerBase = new tblBreakerBase(dbBreakers);
            tblBreakerGroup breakerGroup = new tblBreakerGroup(dbBreakers);

            // Each Seek positions a table object on one record: the instantaneous setting, its
            // thermal curve, the trip row joining leaf and setting, that trip's base, the leaf and
            // the leaf's group. A missing thermal curve is not fatal here; it is only recorded in
            // bThermalCurve.
            if (!breakerInst.Seek(ixBreakerInst)) return dMaxTime;
            bool bThermalCurve = breakerThermalCurve.Seek(breakerInst.ixBreakerThermalCurve);
            if (!breakerTrip.SeekLeafInst(ixBreakerLeaf, ixBreakerInst)) return dMaxTime;
            if (!breakerBase.Seek(breakerTrip.ixBreakerBase)) return dMaxTime;
            if (!breakerLeaf.Seek(ixBreakerLeaf)) return dMaxTime;
            // The leaf and the trip row must point at the same base record, otherwise the
            // combination is rejected.
            if (breakerBase.ixBreakerBase != breakerLeaf.ixBreakerBase) return dMaxTime;
            if (!breakerGroup.Seek(breakerLeaf.ixBreakerGroup)) return dMaxTime;
            int iBreakerTripAmps;
            // The trip must resolve for these amps and this voltage, or the maximum time is
            // returned.
            if (!ixBreakerTrip_fromBreakerBase(breakerBase.ixBreakerBase, breakerTrip.ixBreakerTrip, iBreakerAmps, iVoltage, out iBreakerTripAmps)) return dMaxTime;
            // Adjusts breakerInst in place from the rated amps, the instantaneous setting and the
            // trip row before any of its currents are read below.
            UpdateMinMaxInst(ref breakerInst, iBreakerAmps, dBreakerInst, breakerTrip);

            double dIntCurrentHigh = 0;
            double dIntCurrentLow = 0;
            double dIntTimeHigh = 0;
            double dIntTimeLow = 0;
            double dReturnTime = 0;

            // Fuses always use the thermal curve; breakers use it only below the maximum
            // instantaneous current, and above it the instantaneous fillet points apply.
            if (breakerBase.bFuse || dArcingCurrent < GetCurrent(breakerInst.dMaxInstCurrent, iBreakerAmps, 1.0))
            {
                if (bThermalCurve)
                {
                    // FUSES - areas with dMaxTime as time. copy last point so last fuse amp 
                    // will be part of calculation below
                    if (breakerBase.bFuse)
                    {
                        // The appended point keeps the last time but uses 100000 as its current
                        // value, so currents past the last listed point interpolate along a level
                        // line and get the last point's time.
                        KeyValuePair<double, double> kvp = breakerThermalCurve.maxList.Last();
                        kvp = new KeyValuePair<double, double>(kvp.Key, 100000);
                        breakerThermalCurve.maxList.Add(kvp);
                    }

                    // Thermal Curve  
                    foreach (KeyValuePair<double, double> Pair
                        in breakerThermalCurve.maxList)
                    {
                        // Keys hold times and values hold current figures passed through
                        // GetCurrent. The loop stops at the first point whose current exceeds the
                        // arcing current, leaving the previous point as the low end: with scaled
                        // currents 300 and 600, an arcing current of 450 breaks at the second
                        // point. Below the first point the low current stays 0 and dMaxTime is
                        // returned; above every point low and high end up equal and
                        // findPointOnLine returns dMaxTime.
                        dIntTimeHigh = Pair.Key;
                        dIntCurrentHigh = GetCurrent(Pair.Value, iBreakerAmps, 1.0);
                        if (dArcingCurrent < dIntCurrentHigh)
                        {
                            break;
                        }
                        else
                        {
                            dIntTimeLow = dIntTimeHigh;
                            dIntCurrentLow = dIntCurrentHigh;
                        }
                    }
                }
                else
                {
                    // A breaker in the thermal region without a thermal curve record has nothing
                    // to interpolate.
                    return dMaxTime;
                }
            }
            else // Instantaneous Curve
            {
                // for MCCBs, trip amps can be less than fillet amps
                // see 0564B3-1600-ADJINST
                

                int iFilletAmps = iBreakerAmps;
                // For adjustable type-4 instantaneous trips the fillet points are scaled by the
                // trip's maximum amps instead of the breaker amps; the end current below still
                // uses iBreakerAmps.
                if (breakerTrip.iInstType == (int)BreakerInstType.eType4Adjustable)
                {
                    iFilletAmps = breakerTrip.iMaxAmps;
                }
                double dFilletCurrent1 = GetCurrent(breakerInst.dFilletCurrent1, iFilletAmps, 1.0);
                double dFilletCurrent2 = GetCurrent(breakerInst.dFilletCurrent2, iFilletAmps, 1.0);
                double dFilletCurrent3 = GetCurrent(breakerInst.dFilletCurrent3, iFilletAmps, 1.0);
                double dFilletCurrent4 = GetCurrent(breakerInst.dFilletCurrent4, iFilletAmps, 1.0);
                double dMaxInstCurrent = GetCurrent(breakerInst.dMaxInstCurrent, iFilletAmps, 1.0);
                // A fillet current of 0 marks an unused point. The first nonzero fillet above the
                // arcing current is the high end and the point before it, the maximum
                // instantaneous point for fillet 1, is the low end. Example: fillets 2000, 5000,
                // 0, 0 with an arcing current of 3000 skip fillet 1 and bracket between fillets 1
                // and 2.
                if (dFilletCurrent1 != 0 && dArcingCurrent < dFilletCurrent1)
                {
                    dIntTimeLow = breakerInst.dMaxInstTime;
                    dIntCurrentLow = dMaxInstCurrent;
                    dIntTimeHigh = breakerInst.dFilletTime1;
                    dIntCurrentHigh = dFilletCurrent1;

                }
                else if (dFilletCurrent2 != 0 && dArcingCurrent < dFilletCurrent2)
                {
                    dIntTimeLow = breakerInst.dFilletTime1;
                    dIntCurrentLow = dFilletCurrent1;
                    dIntTimeHigh = breakerInst.dFilletTime2;
                    dIntCurrentHigh = dFilletCurrent2;

                }
                else if (dFilletCurrent3 != 0 && dArcingCurrent < dFilletCurrent3)
                {
                    dIntTimeLow = breakerInst.dFilletTime2;
                    dIntCurrentLow = dFilletCurrent2;
                    dIntTimeHigh = breakerInst.dFilletTime3;
                    dIntCurrentHigh = dFilletCurrent3;

                }
                else if (dFilletCurrent4 != 0 && dArcingCurrent < dFilletCurrent4)
                {
                    dIntTimeLow = breakerInst.dFilletTime3;
                    dIntCurrentLow = dFilletCurrent3;
                    dIntTimeHigh = breakerInst.dFilletTime4;
                    dIntCurrentHigh = dFilletCurrent4;

                }
                else
                {
                    // Past every fillet, the highest nonzero fillet, or the maximum instantaneous
                    // point when none is set, becomes the low end and the curve's end point the
                    // high end.
                    if (dFilletCurrent4 != 0)
                    {
                        dIntTimeLow = breakerInst.dFilletTime4;
                        dIntCurrentLow = dFilletCurrent4;
                    }
                    else if (dFilletCurrent3 != 0)
                    {
                        dIntTimeLow = breakerInst.dFilletTime3;
                        dIntCurrentLow = dFilletCurrent3;
                    }
                    else if (dFilletCurrent2 != 0)
                    {
                        dIntTimeLow = breakerInst.dFilletTime2;
                        dIntCurrentLow = dFilletCurrent2;
                    }
                    else if (dFilletCurrent1 != 0)
                    {
                        dIntTimeLow = breakerInst.dFilletTime1;
                        dIntCurrentLow = dFilletCurrent1;
                    }
                    else
                    {
                        dIntTimeLow = breakerInst.dMaxInstTime;
                        dIntCurrentLow = dMaxInstCurrent;
                    }

                    dIntTimeHigh = breakerInst.dEndTime;
                    dIntCurrentHigh = GetCurrent(breakerInst.dEndCurrent, iBreakerAmps, 1.0);

                }


            }
            // A zero low current would make Log10 return negative infinity, so the maximum time is
            // returned instead; this covers arcing currents below the first thermal point.
            if (dIntCurrentLow == 0) return dMaxTime;

            dReturnTime = findPointOnLine(dArcingCurrent, dIntCurrentLow, dIntTimeLow, dIntCurrentHigh, dIntTimeHigh);

            return dReturnTime;

        }

        /// <summary>
        /// Given 2 points on a line (log-log scale) and another point's X coordinate, find the Y value on the line at that X.
        /// </summary>
        /// <returns>The Y value for the line at the point.</returns>
        private static double findPointOnLine(
            double dArcingCurrent
            , double dCurrent1
            , double dTime1
            , double dCurrent2
            , double dTime2)
        {
            // Works in log10 space: both points become (log current, log time), and the line
            // through them is evaluated at the log of the arcing current, then raised back by
            // 10^y. Example: (10, 100) and (100, 10) give slope -1 and intercept 3; at 31.62 the
            // log is 1.5, so the time is 10^1.5, about 31.6.
            double dX1 = Math.Log10(dCurrent1);
            double dY1 = Math.Log10(dTime1);
            double dX2 = Math.Log10(dCurrent2);
            double dY2 = Math.Log10(dTime2);

            double dDenominator = dX2 - dX1;
            // Equal currents would divide by zero, so the maximum time is returned.
            if (dDenominator == 0) return dMaxTime;

            double dM = (dY2 - dY1) / (dDenominator);
            // Intercept from the two-point form, equal to y1 - m*x1.
            double dB = (dX2 * dY1 - dX1 * dY2) / dDenominator;

            double dXValue = Math.Log10(dArcingCurrent);
            double dYValue = dM * dXValue + dB;
            return Math.Pow(10, dYValue);
        }

        /// <returns>The amount of time (in seconds) that it will take the breaker to trip on Adjustable curve. 
        /// Will return dMaxTime if dArcingCurrent is outside the range of the adjustable curve.</returns>
        public double TripTime_AdjustableCurve(Document doc, int iAmps, int iVoltage, double dArcingCurrent, int ixBreakerLeaf
            , int ixLTDelay, double dLTDelay
            , int ixSTPickup, double dSTPickup
            , int iIxT, int ixSTDelay, double dSTDelay
            , int ixBreakerInst, double dBreakerInst
        )
        {
            // A zero arcing current returns the maximum time before any curve is built.
            if (dArcingCurrent == 0) return dMaxTime;
            ICollection<Element> createdElementIds = null;
            IList<Curve> curves = new List<Curve>();
            List<XYZ> pointList;
            double dPoint1ModX = 0.0;
            double dPoint1ModY = 0.0;
            string condition = "";

            // pInsertion and dScale are class fields, so this overwrites them for the whole object
            // before the curve is built at the origin with scale 1.
            pInsertion = new XYZ(0, 0, 0);
            dScale = 1;

            // The curve is requested with a null second argument and twice the arcing current;
            // only pointList is used here, and the returned curves and element ids are ignored.
            if (PrintAdjustableCurve(doc, null, new XYZ(0, 0, 0), ixBreakerLeaf
                , ixLTDelay, dLTDelay
                , ixSTPickup, dSTPickup
                , iIxT, ixSTDelay, dSTDelay
                , ixBreakerInst, dBreakerInst
                , iAmps, iVoltage, iVoltage
                , dArcingCurrent*2, 0, 0
                , out createdElementIds
                , out curves, out pointList, out dPoint1ModX, out dPoint1ModY
                ,out condition
                )
                && pointList.Count > 0)
            {
                // dValue is the arcing current converted with GetPoint so it can be compared with
                // the X values in pointList. Left of the first point the maximum time is returned;
                // right of the last, that point's time comes back through GetOriginalPoint.
                double dValue = GetPoint(dArcingCurrent, 1.0).X;
                if (dValue < pointList.First().X)
                {
                    return dMaxTime;
                }
                else if (dValue > pointList.Last().X)
                {
                    return GetOriginalPoint(pointList.Last()).Y;
                }
                else
                {
                    double dResult = pointList.Last().Y;
                    // Drops points from the front until the first two bracket the arcing current,
                    // then intersects that segment with a vertical line at the arcing current. If
                    // the intersection fails, the first point is dropped and the loop moves on.
                    while (pointList.Count > 1)
                    {
                        if (dValue < pointList.ElementAt(1).X)
                        {
                            XYZ pIntersection;
                            // The bracketing segment is intersected with the line from
                            // GetPoint(dArcingCurrent, 10.0) to GetPoint(dArcingCurrent,
                            // dMaxTime), and the hit is converted back with GetOriginalPoint to
                            // read the time.
                            if (DMUtil.Inters(pointList.ElementAt(0), pointList.ElementAt(1),
                                            GetPoint(dArcingCurrent, 10.0), GetPoint(dArcingCurrent, dMaxTime), out pIntersection))
                            {
                                return GetOriginalPoint(pIntersection).Y;
                            }
                            pointList.RemoveAt(0);
                        }
                        else
                        {
                            pointList.RemoveAt(0);
                        }
                    }
                    // Reached only when no intersection was found; returns the last point's Y as
                    // stored in pointList.
                    return dResult;
                }
            }
            else
            {
                return dMaxTime;
            }
        }


        /// <summary>
        /// Max Trip Time Found trip time.
        /// </summary>
        /// <returns>
        /// The amount of time (in seconds) that it will take the breaker to trip.
        /// </returns>
        public double TripTime(Document doc, int iAmps, int iVoltage, double dArcingCurrent, int ixBreakerLeaf
            , int ixBreakerInst, double dBreakerInst // Thermal and Adjustable curve
            , int ixLTDelay, double dLTDelay // Adjustable curve
            , int ixSTPickup, double dSTPickup, int iIxT, int ixSTDelay, double dSTDelay


        )
        {
            // 2 is both the result for failed lookups and the cap applied below.
            double dReturn = 2;

            if (!ConnectToBreakerDatabase()) return dReturn;

            tblBreakerLeaf breakerLeaf = new tblBreakerLeaf(dbBreakers);
            tblBreakerBase breakerBase = new tblBreakerBase(dbBreakers);
            if (!breakerLeaf.Seek(ixBreakerLeaf)) return dReturn;
            if (!breakerBase.Seek(breakerLeaf.ixBreakerBase)) return dReturn;

            // Non-adjustable bases use the table-driven thermal and instantaneous curves;
            // adjustable ones use the delay and pickup settings through the built curve.
            if (!breakerBase.bAdjustable)
            {
                dReturn = TripTime_ThermalCurve(iAmps, iVoltage, dArcingCurrent, ixBreakerLeaf, ixBreakerInst, dBreakerInst);

            }
            else
            {
                dReturn = TripTime_AdjustableCurve(doc, iAmps, iVoltage, dArcingCurrent, ixBreakerLeaf, ixLTDelay, dLTDelay, ixSTPickup, dSTPickup, iIxT, ixSTDelay, dSTDelay, ixBreakerInst, dBreakerInst);
            }
            //floor of 0.01 seconds for now
            if (dReturn > 2.0)
            {
                // Clamps to the range dMinTime to 2, so 3.5 becomes 2 and a value below dMinTime
                // becomes dMinTime.
                return 2;
            }
            else if (dReturn < dMinTime)
            {
                return dReturn = dMinTime;
            }
            else
            {
                return dReturn;
            }
        }

        /// <returns>
        /// The amount of time (in seconds) that it will take the breaker to trip. Using given arcing current and breaker
        /// </returns>
        public double TripTime(FamilyInstance panel, double dArcingCurrent, bool bUse100Time)
        {
            // Scales the current by 1000, so 12.5 becomes 12500, and takes the feeder-side path by
            // passing false for bUseMainBreaker.
            return TripTime(panel, dArcingCurrent * 1000.0, bUse100Time, false);
        }
        public double TripTime(FamilyInstance panel, double dArcingCurrent, bool bUse100Time, bool bUseMainBreaker)
        {
            DMElementInfo p = ElementInfo.GetPanelInfo(panel);
            // A panel marked for manual arc calculation returns its stored time directly,
            // dArcTime100 or dArcTime85 by bUse100Time, with 2.0 passed as the GetDouble default.
            if (p.GetBool("bArcCalcManually"))
            {
                if (bUse100Time)
                {
                    return p.GetDouble("dArcTime100", 2.0);
                }
                else
                {
                    return p.GetDouble("dArcTime85", 2.0);
                }
            }

            bool bFound = false;

            if (DistributionEquipment.IsXFMR(panel))
            {
                double dVoltage_Primary = DistributionEquipment.GetVoltageLineToLine(panel);
                double dVoltage_Secondary = DistributionEquipment.GetSecondaryVoltageLineToLine(panel);
                // A primary voltage above 0.1 and a nonzero secondary keep the ratio defined.
                if (dVoltage_Primary > 0.1 && dVoltage_Secondary != 0.0)
                {
                    // adjust arcing current so it represents current at secondary
                    try
                    {
                        // Scales to the secondary side and rounds to a whole number: 10000 with
                        // 480 primary and 208 secondary becomes 4333. If the result does not fit
                        // in an int, the unscaled current is kept.
                        int iArcingCurrent = Convert.ToInt32(dArcingCurrent * (dVoltage_Secondary / dVoltage_Primary));
                        dArcingCurrent = iArcingCurrent;
                    }
                    catch (OverflowException)
                    {
                        // dArcingCurrent is max whether it times 10 or divides by 100 or something
                    }
                }
            }

            // The OCP path is used unless the main breaker is requested; transformers and
            // main-lugs-only panels always take it.
            if (!bUseMainBreaker || DistributionEquipment.IsXFMR(panel)
                || DistributionEquipment.GetMainDisconnectType(p, panel) == DistributionEquipment.MainDisconnectTypeEnum.MainLugsOnly)
            {
                // FAULT SOURCE
                int ifaultSourceNum = 1;
                // Fault source 2 is chosen by the panel's bFaultSource2 flag, which also adds the
                // "2" suffix to the settings keys below.
                if (p.GetBool("bFaultSource2"))
                {
                    ifaultSourceNum = 2;
                }
                // using OCP breaker
                int ixBreakerTripLeaf = DistributionEquipment.GetFeederOCPTrip(panel, ifaultSourceNum, ref bFound);
                // Zero means no OCP device for this source, so the search moves to the equipment
                // feeding the panel, picking the feeder by position (source 2 uses the second
                // feeder) and asking for its main breaker. The already scaled current is passed on
                // and is not multiplied by 1000 again.
                if (ixBreakerTripLeaf == 0)
                {
                    // No Protection exists for the OCP fault source (1 or 2)
                    // Get Feeder and Equipment/Panel Behind OCP
                    List<ElectricalSystem> feederList = DistributionEquipment.FindFeeders(panel);
                    if (feederList.Count >= ifaultSourceNum)
                    {
                        return TripTime(feederList.ElementAt(ifaultSourceNum - 1).BaseEquipment,
                            dArcingCurrent, bUse100Time, true);
                    }
                    else
                    {
                        return 2; // max time
                    }
                }
                else
                {
                    string sFaultSource = ""; // id adj for 2nd source
                    if (p.GetBool("bFaultSource2")) sFaultSource = "2";
                    int ixBreakerLeaf = p.GetInt("ixBreakerLeafOCP" + sFaultSource);
                    int ixBreakerInst = p.GetInt("ixBreakerInstOCP" + sFaultSource);
                    double dBreakerInst = p.GetDouble("dBreakerInstOCP" + sFaultSource);
                    int ixLTDelay = p.GetInt("ixLTDelayOCP" + sFaultSource);
                    double dLTDelay = p.GetDouble("dLTDelayOCP" + sFaultSource);
                    int ixSTPickup = p.GetInt("ixSTPickupOCP" + sFaultSource);
                    double dSTPickup = p.GetDouble("dSTPickupOCP" + sFaultSource);
                    int iIxT = p.GetInt("iIxTOCP" + sFaultSource);
                    int ixSTDelay = p.GetInt("ixSTDelayOCP" + sFaultSource);
                    double dSTDelay = p.GetDouble("dSTDelayOCP" + sFaultSource);
                    // The value from GetFeederOCPTrip is passed as the amps argument, with the
                    // panel's line-to-line voltage as the voltage.
                    return TripTime(panel.Document, ixBreakerTripLeaf, DistributionEquipment.GetVoltageLineToLineInt(panel),
                        dArcingCurrent, ixBreakerLeaf, ixBreakerInst, dBreakerInst,
                        ixLTDelay, dLTDelay, ixSTPickup, dSTPickup, iIxT, ixSTDelay, dSTDelay);
                }

            }
            else
            {
                // MAIN BREAKER - FAULT SOURCE 1 only
                int dBreakerTrip = DistributionEquipment.GetMainDisconnectTrip(p, panel, ref bFound);
                // Main breaker settings use the keys without a suffix, so only fault source 1 is
                // read here.
                int ixBreakerLeaf = p.GetInt("ixBreakerLeaf");
                int ixBreakerInst = p.GetInt("ixBreakerInst");
                double dBreakerInst = p.GetDouble("dBreakerInst");
                int ixLTDelay = p.GetInt("ixLTDelay");
                double dLTDelay = p.GetDouble("dLTDelay");
                int ixSTPickup = p.GetInt("ixSTPickup");
                double dSTPickup = p.GetDouble("dSTPickup");
                int iIxT = p.GetInt("iIxT");
                int ixSTDelay = p.GetInt("ixSTDelay");
                double dSTDelay = p.GetDouble("dSTDelay");

                return TripTime(panel.Document, dBreakerTrip, DistributionEquipment.GetVoltageLineToLineInt(panel),
                    dArcingCurrent, ixBreakerLeaf, ixBreakerInst, dBreakerInst,
                    ixLTDelay, dLTDelay, ixSTPickup, dSTPickup, iIxT, ixSTDelay, dSTDelay);
            }
        }
        /// <summary>
        /// Groups a text note with its position and the start point of its fault line.
        /// </summary>
        private class FaultLabel
        {
            public FaultLabel(TextNote text, XYZ textPosition, XYZ faultLineStart)
            {
                Text = text;
                TextPosition = textPosition;
                FaultLineStart = faultLineStart;
            }
            public TextNote Text { get; set; }
            public XYZ TextPosition { get; set; }
            public XYZ FaultLineStart { get; set; }
        }
    }
}
