/*
 * Estimates how long a breaker or fuse takes to clear a given arcing current, reading its
 * time-current data from a breaker database through table objects that share the dbBreakers
 * connection. The panel overload first checks stored manual times. It then takes the feeder or
 * main protective device settings from the panel's element info and may walk upstream to the
 * feeding equipment. The settings overload chooses a fixed curve (TripTime_ThermalCurve) or an
 * adjustable one (TripTime_AdjustableCurve) from the breaker base record and limits the result to
 * between dMinTime and 2. The fixed path interpolates on log-log axes between two curve points;
 * the adjustable path intersects a plotted curve with a vertical line at the current.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Jet64Lib;

namespace ZallaNix
{
    public partial class TimeCurrentCurve : IDisposable
    {
        /// <summary>
        /// Starts null. Each lookup first calls ConnectToBreakerDatabase and gives up if it fails,
        /// then opens its table objects on this connection.
        /// </summary>
        public DBConnection dbBreakers = null;
        private bool breakerDbUpdateFailed = false;

        public TimeCurrentCurve()
        {
        }

        /// <summary>
        /// Finds the trip time of a fixed-curve device. Each record lookup must succeed and the
        /// leaf must belong to the same base as the trip record; otherwise dMaxTime is returned.
        /// </summary>
        public double TripTime_ThermalCurve(int iBreakerAmps /* Actual breaker rating */, int iVoltage,
                                            double dArcingCurrent, int ixBreakerLeaf, int ixBreakerInst, double dBreakerInst)
        {
            if (!ConnectToBreakerDatabase()) return dMaxTime;

            tblBreakerInst tblBreakerInstValue = new tblBreakerInst(dbBreakers);
            tblBreakerThermalCurve tblBreakerThermalCurveValue = new tblBreakerThermalCurve(dbBreakers);
            tblBreakerTrip tblBreakerTripValue = new tblBreakerTrip(dbBreakers);
            tblBreakerLeaf tblBreakerLeafValue = new tblBreakerLeaf(dbBreakers);
            tblBreakerBase tblBreakerBaseValue = new tblBreakerBase(dbBreakers);
            tblBreakerGroup tblBreakerGroupValue = new tblBreakerGroup(dbBreakers);

            if (!tblBreakerInstValue.Seek(ixBreakerInst)) return dMaxTime;
            // A missing thermal curve does not stop the lookup here; it only returns dMaxTime if
            // the thermal branch below is taken.
            bool bGotThermalCurve = tblBreakerThermalCurveValue.Seek(tblBreakerInstValue.ixBreakerThermalCurve);

            if (!tblBreakerTripValue.SeekLeafInst(ixBreakerLeaf, ixBreakerInst)) return dMaxTime;
            if (!tblBreakerBaseValue.Seek(tblBreakerTripValue.ixBreakerBase)) return dMaxTime;
            if (!tblBreakerLeafValue.Seek(ixBreakerLeaf)) return dMaxTime;
            if (tblBreakerBaseValue.ixBreakerBase != tblBreakerLeafValue.ixBreakerBase) return dMaxTime;
            if (!tblBreakerGroupValue.Seek(tblBreakerLeafValue.ixBreakerGroup)) return dMaxTime;

            int ixBreakerTrip;
            if (!ixBreakerTrip_fromBreakerBase(tblBreakerBaseValue.ixBreakerBase, tblBreakerTripValue.ixBreakerTrip, iBreakerAmps, iVoltage, out ixBreakerTrip)) return dMaxTime;

            // Runs before any instantaneous or fillet values are read, so those reads see whatever
            // it sets on the record passed by ref.
            UpdateMinMaxInst(ref tblBreakerInstValue, iBreakerAmps, dBreakerInst, tblBreakerTripValue);

            double dCurrent2 = 0;
            double dTime2 = 0;
            double dCurrent1 = 0;
            double dTempTime = 0;

            // Fuses always use the thermal curve. Breakers use it only below the instantaneous
            // pickup, converted with GetCurrent from the record's dMaxInstCurrent and the rating.
            if (tblBreakerBaseValue.bFuse || dArcingCurrent < GetCurrent(tblBreakerInstValue.dMaxInstCurrent, iBreakerAmps, 1))
            {
                if (bGotThermalCurve)
                {
                    if (tblBreakerBaseValue.bFuse)
                    {
                        //FuseCurve type 1 has to have one more point added for infinite curve to last TCC point
                        KeyValuePair<double, double> ls = tblBreakerThermalCurveValue.maxList.Last();
                        // Keeps the last point's time but sets its current value to 100000, so
                        // past the final fuse point the curve continues flat at that time. maxList
                        // must not be empty here because Last() is called.
                        ls = new KeyValuePair<double, double>(ls.Key, 100000);
                        tblBreakerThermalCurveValue.maxList.Add(ls);
                    }
                    // Walks points in list order and stops at the first whose current exceeds the
                    // arcing current; the point before it becomes the lower end. Example with
                    // currents 200, 500, 1000 at times 100, 10, 1 and arcing current 700: the loop
                    // keeps (500, 10) and breaks on (1000, 1). Below the first point dCurrent1
                    // stays 0; past the last point both ends coincide, giving dMaxTime.
                    foreach (KeyValuePair<double, double> item in tblBreakerThermalCurveValue.maxList)
                    {
                        dTime2 = item.Key;
                        dCurrent2 = GetCurrent(item.Value, iBreakerAmps, 1);

                        if (dArcingCurrent < dCurrent2) break;

                        dTempTime = dTime2;
                        dCurrent1 = dCurrent2;
                    }
                }
                else
                {
                    return dMaxTime;
                }
            }
            else
            {
                int iBaseCurr = iBreakerAmps;
                // Adjustable instantaneous trips convert their fillet and pickup values from
                // iMaxAmps instead of the rating.
                if (tblBreakerTripValue.iInstType == (int)BreakerInstType.eType4Adjustable)
                {
                    iBaseCurr = tblBreakerTripValue.iMaxAmps;
                }

                double dFilleCurr1 = GetCurrent(tblBreakerInstValue.dFilletCurrent1, iBaseCurr, 1);
                double dFilleCurr2 = GetCurrent(tblBreakerInstValue.dFilletCurrent2, iBaseCurr, 1);
                double dFilleCurr3 = GetCurrent(tblBreakerInstValue.dFilletCurrent3, iBaseCurr, 1);
                double dFilleCurr4 = GetCurrent(tblBreakerInstValue.dFilletCurrent4, iBaseCurr, 1);
                double dInsCurr = GetCurrent(tblBreakerInstValue.dMaxInstCurrent, iBaseCurr, 1);

                // A zero fillet current marks that fillet as absent. The first segment whose upper
                // current exceeds the arcing current is chosen, running from the pickup point
                // through fillets 1 to 4. If fillet 1 is absent but a later one is chosen,
                // dCurrent1 becomes 0 and dMaxTime is returned.
                if (dFilleCurr1 != 0 && dArcingCurrent < dFilleCurr1)
                {
                    dTempTime = tblBreakerInstValue.dMaxInstTime;
                    dCurrent1 = dInsCurr;
                    dTime2 = tblBreakerInstValue.dFilletTime1;
                    dCurrent2 = dFilleCurr1;
                }
                else if (dFilleCurr2 != 0 && dArcingCurrent < dFilleCurr2)
                {
                    dTempTime = tblBreakerInstValue.dFilletTime1;
                    dCurrent1 = dFilleCurr1;
                    dTime2 = tblBreakerInstValue.dFilletTime2;
                    dCurrent2 = dFilleCurr2;
                }
                else if (dFilleCurr3 != 0 && dArcingCurrent < dFilleCurr3)
                {
                    dTempTime = tblBreakerInstValue.dFilletTime2;
                    dCurrent1 = dFilleCurr2;
                    dTime2 = tblBreakerInstValue.dFilletTime3;
                    dCurrent2 = dFilleCurr3;
                }
                else if (dFilleCurr4 != 0 && dArcingCurrent < dFilleCurr4)
                {
                    dTempTime = tblBreakerInstValue.dFilletTime3;
                    dCurrent1 = dFilleCurr3;
                    dTime2 = tblBreakerInstValue.dFilletTime4;
                    dCurrent2 = dFilleCurr4;
                }
                else
                {
                    // Past every defined fillet, the last segment runs from the highest present
                    // fillet, or from the pickup point when none exists, to the end point.
                    if (dFilleCurr4 != 0)
                    {
                        dTempTime = tblBreakerInstValue.dFilletTime4;
                        dCurrent1 = dFilleCurr4;
                    }
                    else if (dFilleCurr3 != 0)
                    {
                        dTempTime = tblBreakerInstValue.dFilletTime3;
                        dCurrent1 = dFilleCurr3;
                    }
                    else if (dFilleCurr2 != 0)
                    {
                        dTempTime = tblBreakerInstValue.dFilletTime2;
                        dCurrent1 = dFilleCurr2;
                    }
                    else if (dFilleCurr1 != 0)
                    {
                        dTempTime = tblBreakerInstValue.dFilletTime1;
                        dCurrent1 = dFilleCurr1;
                    }
                    else
                    {
                        dTempTime = tblBreakerInstValue.dMaxInstTime;
                        dCurrent1 = dInsCurr;
                    }

                    dTime2 = tblBreakerInstValue.dEndTime;
                    // The end current is converted with iBreakerAmps, the actual rating, even when
                    // iBaseCurr came from iMaxAmps.
                    dCurrent2 = GetCurrent(tblBreakerInstValue.dEndCurrent, iBreakerAmps, 1);
                }
            }

            // Zero means no lower curve point was found; Log10 of 0 is negative infinity.
            if (dCurrent1 == 0)
            {
                return dMaxTime;
            }

            return findPointOnLine(dArcingCurrent, dCurrent1, dTempTime, dCurrent2, dTime2);
        }

        /// <summary>
        /// Takes the line through (log I1, log t1) and (log I2, log t2) and evaluates it at the log
        /// of the arcing current. Example: points (500, 10) and (1000, 1) with current 700 give m =
        /// -3.32, b = 9.97 and log 700 = 2.845, so the result is 10^0.515, about 3.27. Equal
        /// currents give a zero denominator and dMaxTime.
        /// </summary>
        private static double findPointOnLine(double dArcingCurrent, double dCurrent1, double dTime1, double dCurrent2, double dTime2)
        {
            double x1 = Math.Log10(dCurrent1);
            double y1 = Math.Log10(dTime1);
            double x2 = Math.Log10(dCurrent2);
            double y2 = Math.Log10(dTime2);

            double den = x2 - x1;
            if (den != 0)
            {
                // slope and intercept calculation
                double m = (y2 - y1) / den;
                double b = (x2 * y1 - x1 * y2) / den;
                double myy = m * Math.Log10(dArcingCurrent) + b;
                return Math.Pow(10, myy);
            }
            return dMaxTime;
        }

        //Class to store Fault line and label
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

        /// <summary>
        /// Finds the trip time of an adjustable trip unit by plotting its curve with
        /// PrintAdjustableCurve and reading where a vertical line at the arcing current crosses it.
        /// A zero current, a failed plot or no points give dMaxTime.
        /// </summary>
        public double TripTime_AdjustableCurve(Autodesk.Revit.DB.Document doc, int iAmps, int iVoltage, double dArcingCurrent, int ixBreakerLeaf,
                                                int ixLTDelay, double dLTDelay, int ixSTPickup, double dSTPickup, int iIxT, int ixSTDelay,
                                                double dSTDelay, int ixBreakerInst, double dBreakerInst)
        {
            if (dArcingCurrent == 0) return dMaxTime;
            ICollection<Element> elements = null;
            IList<Curve> tccPlotSegments = new List<Curve>();
            List<XYZ> points;
            double minTime = 0;
            double maxTime = 0;
            string strLimitingTrip = "";
            // pInsertion and dScale are fields of this class. They are reset to the origin and 1
            // on every call, before the curve is plotted and its points are converted back.
            pInsertion = new XYZ(0, 0, 0);
            dScale = 1;

            if (PrintAdjustableCurve(doc, null, new XYZ(0, 0, 0), ixBreakerLeaf, ixLTDelay, dLTDelay,
                                    ixSTPickup, dSTPickup, iIxT, ixSTDelay, dSTDelay, ixBreakerInst, dBreakerInst,
                                    iAmps, iVoltage, iVoltage, dArcingCurrent*2, 0, 0,
                                    out elements, out tccPlotSegments, out points, out minTime, out maxTime, out strLimitingTrip) &&
                points.Count > 0)
            {
                // A current left of the first plotted point gives dMaxTime. Right of the last
                // point, it takes that point's time, converted back with GetOriginalPoint.
                double x = GetPoint(dArcingCurrent, 1).X;
                if (x < points.First().X)
                {
                    return dMaxTime;
                }
                else if (x > points.Last().X)
                {
                    return GetOriginalPoint(points.Last()).Y;
                }
                else
                {
                    // Taken from the last point, which the front-trimming loop never removes.
                    double dLastGoodTime = GetOriginalPoint(points.Last()).Y;
                    // Drops leading segments until the current falls inside segment 0. If no
                    // intersection is found, the loop stops and the last good time is returned.
                    while (points.Count > 1)
                    {
                        if (x < points.ElementAt(1).X)
                        {
                            XYZ pYtsolu;
                            // The vertical test line runs from dMinTime to dMaxTime at the arcing
                            // current's X. The crossing is converted back with GetOriginalPoint,
                            // and its Y is the time.
                            if (DMUtil.Inters(points.ElementAt(0), points.ElementAt(1), GetPoint(dArcingCurrent, dMinTime), GetPoint(dArcingCurrent, dMaxTime), out pYtsolu))
                            {
                                return GetOriginalPoint(pYtsolu).Y;
                            }
                            break;
                        }
                        else
                        {
                            points.RemoveAt(0);
                        }
                    }
                    return dLastGoodTime;
                }
            }
            return dMaxTime;
        }

        /// <summary>
        /// Settings-based entry point. Returns 2 when the database cannot be reached or the leaf or
        /// its base is missing, and otherwise picks the curve method by the base record's
        /// bAdjustable flag.
        /// </summary>
        public double TripTime(Autodesk.Revit.DB.Document doc, int iAmps, int iVoltage, double dArcingCurrent, int ixBreakerLeaf,
                                                int ixBreakerInst, double dBreakerInst, int ixLTDelay, double dLTDelay, int ixSTPickup, double dSTPickup,
                                                int iIxT, int ixSTDelay, double dSTDelay)
        {
            double dSupposedTime = 2;

            if (!ConnectToBreakerDatabase()) return dSupposedTime;

            tblBreakerLeaf tblBreakerLeafValue = new tblBreakerLeaf(dbBreakers);
            tblBreakerBase tblBreakerBaseValue = new tblBreakerBase(dbBreakers);
            if (!tblBreakerLeafValue.Seek(ixBreakerLeaf)) return dSupposedTime;
            if (!tblBreakerBaseValue.Seek(tblBreakerLeafValue.ixBreakerBase)) return dSupposedTime;

            if (!tblBreakerBaseValue.bAdjustable)
            {
                dSupposedTime = TripTime_ThermalCurve(iAmps, iVoltage, dArcingCurrent, ixBreakerLeaf,
                                                        ixBreakerInst, dBreakerInst);
            }
            else
            {
                dSupposedTime = TripTime_AdjustableCurve(doc, iAmps, iVoltage, dArcingCurrent, ixBreakerLeaf,
                                                ixLTDelay, dLTDelay, ixSTPickup, dSTPickup, iIxT, ixSTDelay,
                                                dSTDelay, ixBreakerInst, dBreakerInst);
            }

            // Clamps the result to between dMinTime and 2, so a computed 3.27 comes out as 2.
            if (dSupposedTime > 2)
            {
                return 2;
            }

            else if (dSupposedTime < dMinTime)
            {
                return dSupposedTime = dMinTime;
            }

            return dSupposedTime;
        }

        public double TripTime(FamilyInstance panel, double dArcingCurrent, bool bUse100Time)
        {
            // Multiplies the current by 1000 and does not use the main breaker; for example, 12.5
            // becomes 12500.
            return TripTime(panel, dArcingCurrent * 1000, bUse100Time, false);
        }

        /// <summary>
        /// Chooses which device and settings apply to the panel and delegates to the settings
        /// overload. It may call itself on the equipment feeding the panel.
        /// </summary>
        public double TripTime(FamilyInstance panel, double dArcingCurrent, bool bUse100Time, bool bUseMainBreaker)
        {
            DMElementInfo eInfo = ElementInfo.GetPanelInfo(panel);

            //First check if Arc Fault calculation is already set
            if (eInfo.GetBool("bArcCalcManually"))
            {
                // Returns the stored dArcTime100 or dArcTime85 value and skips all curve lookups.
                if (bUse100Time)
                {
                    return eInfo.GetDouble("dArcTime100", 2);
                }
                else
                {
                    return eInfo.GetDouble("dArcTime85", 2);
                }
            }

            bool bApplied = false;

            // For a transformer, the current is scaled by the secondary-to-primary voltage ratio
            // and rounded to a whole number: 10000 * 208 / 480 = 4333.3 becomes 4333. An overflow
            // leaves the current unchanged. A primary voltage of 0.1 or less, or a zero secondary,
            // skips scaling.
            if (DistributionEquipment.IsXFMR(panel))
            {
                double volt = DistributionEquipment.GetVoltageLineToLine(panel);
                double volt2 = DistributionEquipment.GetSecondaryVoltageLineToLine(panel);
                if (volt > 0.1 && volt2 != 0)
                {
                    try
                    {
                        int val = Convert.ToInt32(dArcingCurrent * (volt2 / volt));
                        dArcingCurrent = val;
                    }
                    catch (OverflowException) { }
                }
            }

            // The feeder branch is taken when bUseMainBreaker is false, when the panel is a
            // transformer, or when GetMainDisconnectType returns 4. Otherwise the main disconnect
            // settings are used.
            if (!(bUseMainBreaker && !DistributionEquipment.IsXFMR(panel)) || DistributionEquipment.GetMainDisconnectType(eInfo, panel) == 4) //Do not use the device short circuit current to look on TCC
            {
                // bFaultSource2 selects the second feeder and the parameter names ending in 2.
                int iFeeder = 1;
                if (eInfo.GetBool("bFaultSource2"))
                {
                    iFeeder = 2;
                }
                int iTrip = DistributionEquipment.GetFeederOCPTrip(panel, iFeeder, ref bApplied);
                // With a trip of 0, the lookup repeats on the base equipment of the chosen feeder,
                // now with bUseMainBreaker true and the possibly scaled current. That call checks
                // manual times and transformer scaling again, and fewer feeders than iFeeder gives
                // 2.
                if (iTrip == 0)
                {
                    List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(panel);
                    if (feeders.Count >= iFeeder)
                    {
                        FamilyInstance OCPDev = feeders.ElementAt(iFeeder - 1).BaseEquipment;
                        return TripTime(OCPDev, dArcingCurrent, bUse100Time, true);
                    }
                    else
                    {
                        return 2;
                    }
                }
                else
                {
                    string strParamPostFix = "";
                    if (eInfo.GetBool("bFaultSource2"))
                    {
                        strParamPostFix = "2";
                    }
                    int ixBreakerLeaf = eInfo.GetInt("ixBreakerLeafOCP" + strParamPostFix);
                    int ixBreakerInst = eInfo.GetInt("ixBreakerInstOCP" + strParamPostFix);
                    double dBreakerInst = eInfo.GetDouble("dBreakerInstOCP" + strParamPostFix);
                    int ixLTDelay = eInfo.GetInt("ixLTDelayOCP" + strParamPostFix);
                    double dLTDelay = eInfo.GetDouble("dLTDelayOCP" + strParamPostFix);
                    int ixSTPickup = eInfo.GetInt("ixSTPickupOCP" + strParamPostFix);
                    double dSTPickup = eInfo.GetDouble("dSTPickupOCP" + strParamPostFix);
                    int iIxT = eInfo.GetInt("iIxTOCP" + strParamPostFix);
                    int ixSTDelay = eInfo.GetInt("ixSTDelayOCP" + strParamPostFix);
                    double dSTDelay = eInfo.GetDouble("dSTDelayOCP" + strParamPostFix);

                    return TripTime(panel.Document, iTrip, DistributionEquipment.GetVoltageLineToLineInt(panel), dArcingCurrent, ixBreakerLeaf,
                                    ixBreakerInst, dBreakerInst, ixLTDelay, dLTDelay, ixSTPickup, dSTPickup, iIxT, ixSTDelay, dSTDelay);
                }
            }
            else //Use the device short circuit type and current (main breaker or main fuse typically)
            {
                // Main disconnect settings use the unsuffixed parameter names, so bFaultSource2
                // does not apply here.
                int iTrip = DistributionEquipment.GetMainDisconnectTrip(eInfo, panel, ref bApplied);

                int ixBreakerLeaf = eInfo.GetInt("ixBreakerLeaf");
                int ixBreakerInst = eInfo.GetInt("ixBreakerInst");
                double dBreakerInst = eInfo.GetDouble("dBreakerInst");
                int ixLTDelay = eInfo.GetInt("ixLTDelay");
                double dLTDelay = eInfo.GetDouble("dLTDelay");
                int ixSTPickup = eInfo.GetInt("ixSTPickup");
                double dSTPickup = eInfo.GetDouble("dSTPickup");
                int iIxT = eInfo.GetInt("iIxT");
                int ixSTDelay = eInfo.GetInt("ixSTDelay");
                double dSTDelay = eInfo.GetDouble("dSTDelay");

                return TripTime(panel.Document, iTrip, DistributionEquipment.GetVoltageLineToLineInt(panel), dArcingCurrent, ixBreakerLeaf,
                                ixBreakerInst, dBreakerInst, ixLTDelay, dLTDelay, ixSTPickup, dSTPickup, iIxT, ixSTDelay, dSTDelay);
            }
        }
    }
}
