/*
 * Builds the time-current band of an adjustable trip breaker and, when a view is given, draws it
 * in a Revit document. PrintAdjustableCurve looks up the breaker's setting rows in the breaker
 * database, scales every current by the ratio of system voltage to graph voltage, and assembles a
 * multi-line label. It then grows two point lists, a minimum and a maximum band, by inserting
 * points at their fronts in this order: long-time pickup and delay, short-time pickup, short-time
 * delay, I²t, then instantaneous. The lists are reversed, cleaned, cut at the fault current and at
 * the minimum time, and joined into one closed loop. That loop becomes a filled region plus detail
 * lines.
 */
using System;
using System.Collections.Generic;
using ZallaNix.Utilities.Extensions;
using Autodesk.Revit.DB;
using System.Linq;
using System.Globalization;

namespace ZallaNix
{
    public partial class TimeCurrentCurve : IDisposable
    {
        /// <summary>
        /// Returns false as soon as the database cannot be reached or a required setting row cannot
        /// be found. The out values then keep the defaults set below: empty lists, -1 currents and
        /// an empty label. Index arguments pick table rows, while the d-prefixed setting values are
        /// used directly when they are non-zero. With a null view nothing is drawn and elementList
        /// and curveList stay empty, but pMaxList, the current range and the label are still filled
        /// on success.
        /// </summary>
        public bool PrintAdjustableCurve(
            Document doc, View view, XYZ pInsertion,
            int ixBreakerLeaf, int ixLTDelay, double dLTDelay, int ixSTPickup, double dSTPickup, int iIxT, int ixSTDelay, double dSTDelay, int ixBreakerInst, double dBreakerInst, int iBreakerAmps, int iVoltage, int voltageGraph, double dFault, int iCurveNum, int iCount,
            out ICollection<Element> elementList, out IList<Curve> curveList, out List<XYZ> pMaxList, out double dMinCurrent, out double dMaxCurrent, out string sLabel)
        {
            // -1.0 stays in dMinCurrent and dMaxCurrent on every early false return.
            elementList = new List<Element>();
            dMinCurrent = -1.0;
            dMaxCurrent = -1.0;
            sLabel = "";

            curveList = new List<Curve>();
            // Both bands are built back to front. Each new point goes in at index 0, so while the
            // band is being built index 0 is the end reached so far. The lists are reversed near
            // the end so that they run from their dMaxTime points outward.
            List<XYZ> pMinList = new List<XYZ>();
            pMaxList = new List<XYZ>();

            if (!ConnectToBreakerDatabase())
                return false;

            // Ratio applied to every current taken from the database or the settings. For example,
            // a 480 V system on a 240 V graph gives 2.0. If either voltage is 0 the ratio stays
            // 1.0 and currents are left unscaled.
            double dVoltageMultiplier = 1.0;
            if (iVoltage != 0 && voltageGraph != 0)
            {
                dVoltageMultiplier = ((double)iVoltage / (double)voltageGraph);
            }

            // Each object is a cursor on one table of dbBreakers. A successful Seek loads one row,
            // and the rest of the method reads that row's columns directly as fields.
            var tblLTDelay = new tblLTDelay(dbBreakers);
            var tblSTPickup = new tblSTPickup(dbBreakers);
            var tblSTDelay = new tblSTDelay(dbBreakers);
            var tblIxTOn = new tblIxTOn(dbBreakers);
            var tblBreakerInst = new tblBreakerInst(dbBreakers);
            var tblBreakerTrip = new tblBreakerTrip(dbBreakers);
            var tblBreakerLeaf = new tblBreakerLeaf(dbBreakers);
            var tblBreakerAdjustable = new tblBreakerAdjustable(dbBreakers);
            var tblLTPickupGroup = new tblLTPickupGroup(dbBreakers);
            var tblLTDelayGroup = new tblLTDelayGroup(dbBreakers);
            var tblSTPickupGroup = new tblSTPickupGroup(dbBreakers);
            var tblIxTGroup = new tblIxTGroup(dbBreakers);
            var tblSTDelayGroup = new tblSTDelayGroup(dbBreakers);
            var tblBreakerBase = new tblBreakerBase(dbBreakers);
            var tblBreakerGroup = new tblBreakerGroup(dbBreakers);

            // A non-zero dLTDelay is a free setting value, so the row is only looked up when the
            // value is 0 and the index is not -1. ST pickup follows the same pattern below.
            if (dLTDelay == 0.0 && ixLTDelay != -1)
            {
                if (!tblLTDelay.Seek(ixLTDelay))
                    return false;
            }
            if (dSTPickup == 0.0 && ixSTPickup != -1)
            {
                if (!tblSTPickup.Seek(ixSTPickup))
                    return false;
            }
            // Unlike the two checks above, here 0 rather than -1 is the index that skips the
            // lookup.
            if (dSTDelay == 0.0 && ixSTDelay != 0)
            {
                if (!tblSTDelay.Seek(ixSTDelay))
                    return false;
            }
            // iIxT has three meanings: -1 and 0 select the group's I²t on and off labels, and a
            // positive value is a row of tblIxTOn. That row is loaded only in the positive case.
            if (iIxT > 0 && !tblIxTOn.Seek(iIxT))
                return false;
            // From here on every row must exist. The trip row is found from the leaf and
            // instantaneous indexes, the base from the trip row, and the adjustable row from the
            // base; the adjustable row names the five setting groups seeked next. The order
            // matters because each Seek reads indexes left in fields by an earlier one.
            if (!tblBreakerInst.Seek(ixBreakerInst))
                return false;
            if (!tblBreakerTrip.SeekLeafInst(ixBreakerLeaf, ixBreakerInst))
                return false;
            if (!tblBreakerBase.Seek(tblBreakerTrip.ixBreakerBase))
                return false;
            if (!tblBreakerLeaf.Seek(ixBreakerLeaf))
                return false;
            if (!tblBreakerAdjustable.Seek_ixBreakerBase(tblBreakerBase.ixBreakerBase))
                return false;
            if (!tblLTPickupGroup.Seek(tblBreakerAdjustable.ixLTPickupGroup))
                return false;
            if (!tblLTDelayGroup.Seek(tblBreakerAdjustable.ixLTDelayGroup))
                return false;
            if (!tblSTPickupGroup.Seek(tblBreakerAdjustable.ixSTPickupGroup))
                return false;
            if (!tblIxTGroup.Seek(tblBreakerAdjustable.ixIxTGroup))
                return false;
            if (!tblSTDelayGroup.Seek(tblBreakerAdjustable.ixSTDelayGroup))
                return false;
            // The leaf must belong to the same base as the trip row; a mismatch is handled like a
            // missing row.
            if (tblBreakerBase.ixBreakerBase != tblBreakerLeaf.ixBreakerBase)
                return false;
            if (!tblBreakerGroup.Seek(tblBreakerLeaf.ixBreakerGroup))
                return false;

            int ixBreakerTrip;
            // Only the success of this lookup matters here. A trip rating that cannot be resolved
            // for these amps and this voltage ends the print with false.
            if (!ixBreakerTrip_fromBreakerBase(tblBreakerBase.ixBreakerBase, tblBreakerTrip.ixBreakerTrip, iBreakerAmps, iVoltage, out ixBreakerTrip))
                return false;

            // A fault current of 0 means none was given, so one is derived from the instantaneous
            // row's end current. A given value is only scaled by the voltage ratio. dFault later
            // places the right-hand end of the band.
            if (dFault == 0.0)
            {
                dFault = GetCurrent(tblBreakerInst.dEndCurrent, iBreakerAmps, dVoltageMultiplier);
            }
            else
            {
                dFault *= dVoltageMultiplier;
            }

            // A separate cursor walks up the group hierarchy, so tblBreakerGroup keeps the leaf's
            // own group row loaded until the top group is known.
            var tblBreakerGroup2 = new tblBreakerGroup(dbBreakers);

            int ixBreakerGroup0 = tblBreakerGroup.ixBreakerGroup;
            if (!tblBreakerGroup2.Seek(ixBreakerGroup0))
                return false;

            // Follows ixBreakerGroupAbove until a Seek fails, keeping in ixBreakerGroup0 the last
            // group found, which is the top of the chain. The counter stops the walk after 1000
            // steps, so a cycle in the group data cannot loop forever.
            int s = 0;
            while (tblBreakerGroup2.Seek(tblBreakerGroup2.ixBreakerGroupAbove))
            {
                ixBreakerGroup0 = tblBreakerGroup2.ixBreakerGroup;
                s++;
                if (s > 1000)
                    break;
            }

            if (!tblBreakerGroup.Seek(ixBreakerGroup0))
                return false;
            // The label opens with the top group name, the leaf display name run through
            // AddNewLines, and the trip rating, each on its own line. The setting sections below
            // append further lines.
            sLabel = tblBreakerGroup.sName.ToUpper() + "\n"
                + AddNewLines(tblBreakerLeaf.sDisplayName).ToUpper() + "\n"
                + "TRIP RATING: " + iBreakerAmps + "A";

            // Results of the long-time section that later sections reuse: the LT pickup band edges
            // in amps, the LT delay slope, and the intercepts of the min and max delay lines. A
            // zero dSlope or dPhaseAMin later means that no LT delay line was built.
            double dThreePhaseLTMin = 0.0;
            double dThreePhaseLTMax = 0.0;
            double dSlope = 0.0;
            double dPhaseAMin = 0.0;
            double dPhaseAMax = 0.0;

            #region LT Delay
            // The negated chain is true when the LT delay type is 1, 2, 4, 44 or 5, and the extra
            // test adds 55; those types show the selected row's name. Type 3 shows the free
            // dLTDelay value instead, and any other type adds no LT delay line.
            if (!(tblLTDelayGroup.iLTDelayType != 1
                && tblLTDelayGroup.iLTDelayType != 2
                && tblLTDelayGroup.iLTDelayType != 4
                && tblLTDelayGroup.iLTDelayType != 44
                && tblLTDelayGroup.iLTDelayType != 5)
                    || tblLTDelayGroup.iLTDelayType == 55)
            {
                // The row name is only added when the group holds more than one row, so a group
                // with a single row gets no LT delay line. The count must come back as a boxed int
                // in the first array element. The same rule applies below to ST pickup, ST delay
                // and instantaneous pickup.
                if (dbBreakers.SQL("select count(ixLTDelay) from tblLTDelay where ixLTDelayGroup = " + tblLTDelayGroup.ixLTDelayGroup, out var scalar))
                {
                    if (scalar is object[] arr && arr.Length > 0 && arr[0] is int i1 && i1 > 1)
                        sLabel += "\nLT DELAY: " + tblLTDelay.sName;
                }
            }
            else if (tblLTDelayGroup.iLTDelayType == 3)
            {
                // The format 0.#### prints up to four decimals without trailing zeros; for
                // example, 4.5 prints as 4.5 and 12 prints as 12.
                sLabel += "\nLT DELAY: " + dLTDelay.ToString("0.####");
            }
            #endregion

            #region ST Pickup
            // Row-based pickup types 1 and 11 either fall back to the instantaneous range or name
            // the row. Free types 2, 22 and 3 show the dSTPickup value.
            if (tblSTPickupGroup.iSTPickupType == 1 || tblSTPickupGroup.iSTPickupType == 11)
            {
                // A stored minimum of 0 makes the ST pickup follow the instantaneous pickup. The
                // range from GetInstCurrent is written into the in-memory row, so later reads of
                // dCurrentMin and dCurrentMax use it: the LT delay anchors for types 2 and 3, and
                // the ST pickup band. No ST pickup label line is added in this case.
                if (tblSTPickup.dCurrentMin == 0.0)
                {
                    double dInstMin, dInstMax;
                    GetInstCurrent(tblBreakerTrip, tblBreakerInst, dBreakerInst, iBreakerAmps, dVoltageMultiplier, out dInstMin, out dInstMax);
                    tblSTPickup.dCurrentMin = dInstMin;
                    tblSTPickup.dCurrentMax = dInstMax;
                }
                else
                {
                    if (dbBreakers.SQL("select count(ixSTPickup) from tblSTPickup where ixSTPickupGroup = " + tblSTPickupGroup.ixSTPickupGroup, out var scalar))
                    {
                        if (scalar is object[] arr && arr.Length > 0 && arr[0] is int i1 && i1 > 1)
                            sLabel += "\nST PICKUP: " + tblSTPickup.sName;
                    }
                }
            }
            else if (tblSTPickupGroup.iSTPickupType == 2 || tblSTPickupGroup.iSTPickupType == 22)
            {
                // Types 2 and 22 print the free value as a plain number. Type 3 prints it rounded
                // to whole amps with an A suffix.
                sLabel += "\nST PICKUP: " + dSTPickup.ToString("0.####");
            }
            else if (tblSTPickupGroup.iSTPickupType == 3)
            {
                sLabel += "\nST PICKUP: " + dSTPickup.ToString("0") + "A";
            }
            #endregion

            #region ST Delay
            if (tblSTDelayGroup.iSTDelayType == 1)
            {
                // A stored maximum time of 0 is replaced in the in-memory row by the instantaneous
                // row's dMaxInstTime, which the ST delay band reads later. No label line is added
                // in that case.
                if (tblSTDelay.dTimeMax == 0.0)
                {
                    tblSTDelay.dTimeMax = tblBreakerInst.dMaxInstTime;
                }
                else
                {
                    if (dbBreakers.SQL("select count(ixSTDelay) from tblSTDelay where ixSTDelayGroup = " + tblSTDelayGroup.ixSTDelayGroup, out var scalar))
                    {
                        if (scalar is object[] arr && arr.Length > 0 && arr[0] is int i1 && i1 > 1)
                            sLabel += "\nST DELAY: " + tblSTDelay.sName;
                    }
                }
            }
            else if (tblSTDelayGroup.iSTDelayType == 2 || tblSTDelayGroup.iSTDelayType == 4 || tblSTDelayGroup.iSTDelayType == 5)
            {
                // Types 2, 4 and 5 all show the free dSTDelay value.
                sLabel += "\nST DELAY: " + dSTDelay.ToString("0.####");
            }
            #endregion

            #region IxT
            // -1 uses the group's on label, and 0 uses its off label, where an empty label or the
            // text None adds nothing. A positive iIxT shows the name of the tblIxTOn row loaded
            // earlier.
            if (iIxT == -1 && tblIxTGroup.sIxTOnLabel != "")
            {
                sLabel += "\nI²T: " + tblIxTGroup.sIxTOnLabel.ToUpper();
            }
            else if (iIxT == 0 && tblIxTGroup.sIxTOffLabel != "" && tblIxTGroup.sIxTOffLabel != "None")
            {
                sLabel += "\nI²T: " + tblIxTGroup.sIxTOffLabel.ToUpper();
            }
            else if (iIxT > 0)
            {
                sLabel += "\nI²T: " + tblIxTOn.sName.ToUpper();
            }
            #endregion

            #region Instantaneous Curve Label
            // Time and adjustable instantaneous types name the selected row only when its group
            // has more than one row. Short and ground types show the free dBreakerInst value.
            if (tblBreakerTrip.iInstType == (int)BreakerInstType.eType1Time || tblBreakerTrip.iInstType == (int)BreakerInstType.eType4Adjustable)
            {
                if (dbBreakers.SQL("select count(ixBreakerInst) from tblBreakerInst where ixBreakerInstGroup = " + tblBreakerInst.ixBreakerInstGroup, out var scalar))
                {
                    if (scalar is object[] arr && arr.Length > 0 && arr[0] is int i1 && i1 > 1)
                        sLabel += "\nINST PICKUP: " + tblBreakerInst.sDisplayName;
                }
            }
            else if (tblBreakerTrip.iInstType == (int)BreakerInstType.eType2Short || tblBreakerTrip.iInstType == (int)BreakerInstType.eType3Ground)
            {
                // The sign of dBreakerInst selects its unit. A positive value prints as a bare
                // multiple, and a negative value prints as its magnitude with an A suffix, so
                // -1200 shows as 1200A. The type 2 curve code below reads the sign the same way.
                if (dBreakerInst > 0.0)
                {
                    sLabel += "\nINST PICKUP: " + dBreakerInst.ToString("0.####");
                }
                else
                {
                    sLabel += "\nINST PICKUP: " + Math.Abs(dBreakerInst).ToString("0.####") + "A";
                }
            }
            #endregion

            #region LT Pickup
            // A multiplier of 0 or less skips the whole long-time part. The band then starts at
            // the short-time pickup, unless the LT delay type is the thermal 4 or 44.
            if (tblLTPickupGroup.dLTPickupMultiplier > 0.0)
            {
                // The pickup is taken in log10 space, so the alignment widths act on decades. For
                // 100 A, multiplier 1.0 and ratio 1.0 the log is 2. With width 0.1, alignment -1
                // gives about 79.4 A to 100 A, alignment 0 gives about 89.1 A to 112.2 A, and
                // alignment 1 gives 100 A to about 125.9 A. Alignment 2 applies half the width to
                // the multiplier itself, so width 0.2 gives 90 A to 110 A. Any other alignment
                // leaves both logs at 0, which is 1 A.
                double dLTPickupLog = Math.Log10(iBreakerAmps * tblLTPickupGroup.dLTPickupMultiplier * dVoltageMultiplier);
                double dThreePhaseLTMinLog = 0.0;
                double dThreePhaseLTMaxLog = 0.0;
                if (tblLTPickupGroup.iLTPickupAlignment == -1)
                {
                    dThreePhaseLTMinLog = dLTPickupLog - tblLTPickupGroup.dLTPickupWidth;
                    dThreePhaseLTMaxLog = dLTPickupLog;
                }
                else if (tblLTPickupGroup.iLTPickupAlignment == 0)
                {
                    dThreePhaseLTMinLog = dLTPickupLog - tblLTPickupGroup.dLTPickupWidth * 0.5;
                    dThreePhaseLTMaxLog = dLTPickupLog + tblLTPickupGroup.dLTPickupWidth * 0.5;
                }
                else if (tblLTPickupGroup.iLTPickupAlignment == 1)
                {
                    dThreePhaseLTMinLog = dLTPickupLog;
                    dThreePhaseLTMaxLog = dLTPickupLog + tblLTPickupGroup.dLTPickupWidth;
                }
                else if (tblLTPickupGroup.iLTPickupAlignment == 2)
                {
                    dThreePhaseLTMinLog = Math.Log10(iBreakerAmps * (tblLTPickupGroup.dLTPickupMultiplier - tblLTPickupGroup.dLTPickupWidth * 0.5) * dVoltageMultiplier);
                    dThreePhaseLTMaxLog = Math.Log10(iBreakerAmps * (tblLTPickupGroup.dLTPickupMultiplier + tblLTPickupGroup.dLTPickupWidth * 0.5) * dVoltageMultiplier);
                }

                dThreePhaseLTMin = Math.Pow(10.0, dThreePhaseLTMinLog);
                dThreePhaseLTMax = Math.Pow(10.0, dThreePhaseLTMaxLog);

                // dMinCurrent reports the left edge of the band, the lower LT pickup.
                dMinCurrent = dThreePhaseLTMin;

                // The first two points sit at dMaxTime on each pickup edge and form the vertical
                // top of the band; every later point goes in front of them.
                pMinList.Insert(0, GetPoint_X(dThreePhaseLTMinLog, dMaxTime));
                pMaxList.Insert(0, GetPoint_X(dThreePhaseLTMaxLog, dMaxTime));
                // The slope comes from the group, but only types 1, 2, 3, 5 and 55 use it for a
                // delay line here.
                dSlope = tblLTDelayGroup.dLTDelaySlope;

                // Type 1 anchors each line at its own pickup edge: the min line passes through the
                // lower pickup at dSecondsMin, and the max line passes through the upper pickup at
                // dSecondsMax. Those two points are added directly.
                if (tblLTDelayGroup.iLTDelayType == 1)
                {
                    dPhaseAMin = LogLogLine_B(dSlope, dThreePhaseLTMin, tblLTDelay.dSecondsMin);
                    dPhaseAMax = LogLogLine_B(dSlope, dThreePhaseLTMax, tblLTDelay.dSecondsMax);
                    pMinList.Insert(0, GetPoint_X(dThreePhaseLTMinLog, tblLTDelay.dSecondsMin));
                    pMaxList.Insert(0, GetPoint_X(dThreePhaseLTMaxLog, tblLTDelay.dSecondsMax));
                }
                else if (tblLTDelayGroup.iLTDelayType == 2)
                {
                    // Type 2 anchors both lines at the ST pickup maximum current, using the row's
                    // seconds. It then evaluates each line back at its LT pickup edge to find
                    // where the band leaves its vertical top.
                    dPhaseAMin = LogLogLine_B(dSlope, GetCurrent(tblSTPickup.dCurrentMax, iBreakerAmps, dVoltageMultiplier), tblLTDelay.dSecondsMin);
                    dPhaseAMax = LogLogLine_B(dSlope, GetCurrent(tblSTPickup.dCurrentMax, iBreakerAmps, dVoltageMultiplier), tblLTDelay.dSecondsMax);
                    pMinList.Insert(0, GetPoint(dThreePhaseLTMin, LogLogLine_Y(dSlope, dPhaseAMin, dThreePhaseLTMin)));
                    pMaxList.Insert(0, GetPoint(dThreePhaseLTMax, LogLogLine_Y(dSlope, dPhaseAMax, dThreePhaseLTMax)));
                }
                else if (tblLTDelayGroup.iLTDelayType == 3)
                {
                    // Type 3 spreads the free dLTDelay with an asymmetric tolerance. For example,
                    // dLTDelay 10 with width2 0.1 and width1 0.2 gives a band from 9 s to 12 s.
                    double dThreePhaseLTSeconds1 = dLTDelay * (1.0 - tblLTDelayGroup.dLTDelayWidth2);
                    double dThreePhaseLTSeconds2 = dLTDelay * (1.0 + tblLTDelayGroup.dLTDelayWidth1);
                    double dPhaseA = 0.0;
                    // The anchor current is the ST pickup in amps, computed per pickup type. Types
                    // 1 and 11 use the row's maximum scaled by the trip amps or by iMaxAmps. Types
                    // 2 and 22 use a multiple of those amps, and type 3 uses direct amps. Any
                    // other type leaves the anchor at 0.
                    if (tblSTPickupGroup.iSTPickupType == 1)
                    {
                        dPhaseA = GetCurrent(tblSTPickup.dCurrentMax, iBreakerAmps, dVoltageMultiplier);
                    }
                    else if (tblSTPickupGroup.iSTPickupType == 11)
                    {
                        dPhaseA = GetCurrent(tblSTPickup.dCurrentMax, tblBreakerTrip.iMaxAmps, dVoltageMultiplier);
                    }
                    else if (tblSTPickupGroup.iSTPickupType == 2)
                    {
                        dPhaseA = iBreakerAmps * dSTPickup * dVoltageMultiplier;
                    }
                    else if (tblSTPickupGroup.iSTPickupType == 22)
                    {
                        dPhaseA = tblBreakerTrip.iMaxAmps * dSTPickup * dVoltageMultiplier;
                    }
                    else if (tblSTPickupGroup.iSTPickupType == 3)
                    {
                        dPhaseA = dSTPickup * dVoltageMultiplier;
                    }
                    double dLTDelayCurrent = dPhaseA;
                    // When the group stores its own delay current, that current replaces the ST
                    // pickup anchor, scaled by the trip amps and the voltage ratio.
                    if (!tblLTDelayGroup.dLTDelayCurrent_IsNil())
                    {
                        dLTDelayCurrent = tblLTDelayGroup.dLTDelayCurrent * iBreakerAmps * dVoltageMultiplier;
                    }
                    dPhaseAMin = LogLogLine_B(dSlope, dLTDelayCurrent, dThreePhaseLTSeconds1);
                    dPhaseAMax = LogLogLine_B(dSlope, dLTDelayCurrent, dThreePhaseLTSeconds2);
                    pMinList.Insert(0, GetPoint(dThreePhaseLTMin, LogLogLine_Y(dSlope, dPhaseAMin, dThreePhaseLTMin)));
                    pMaxList.Insert(0, GetPoint(dThreePhaseLTMax, LogLogLine_Y(dSlope, dPhaseAMax, dThreePhaseLTMax)));
                }
                else if (tblLTDelayGroup.iLTDelayType == 4 || tblLTDelayGroup.iLTDelayType == 44)
                {
                    // This graph subtype is handled in the ST Pickup section
                }
                else if (tblLTDelayGroup.iLTDelayType == 5 || tblLTDelayGroup.iLTDelayType == 55)
                {
                    // Types 5 and 55 anchor both lines at the group's delay current, taken as a
                    // multiple of the trip amps for type 5 or of tblBreakerTrip.iMaxAmps for type
                    // 55, at the row's seconds.
                    int dLTDelay2 = 0;
                    if (tblLTDelayGroup.iLTDelayType == 5)
                    {
                        dLTDelay2 = iBreakerAmps;
                    }
                    else
                    {
                        dLTDelay2 = tblBreakerTrip.iMaxAmps;
                    }
                    dPhaseAMin = LogLogLine_B(dSlope, tblLTDelayGroup.dLTDelayCurrent * dLTDelay2 * dVoltageMultiplier, tblLTDelay.dSecondsMin);
                    dPhaseAMax = LogLogLine_B(dSlope, tblLTDelayGroup.dLTDelayCurrent * dLTDelay2 * dVoltageMultiplier, tblLTDelay.dSecondsMax);
                    pMinList.Insert(0, GetPoint(dThreePhaseLTMin, LogLogLine_Y(dSlope, dPhaseAMin, dThreePhaseLTMin)));
                    pMaxList.Insert(0, GetPoint(dThreePhaseLTMax, LogLogLine_Y(dSlope, dPhaseAMax, dThreePhaseLTMax)));
                }
            }
            #endregion

            #region ST Pickup
            // ST pickup band edges in amps. Types 1 and 11 scale the row's range by the trip amps
            // or by iMaxAmps. Types 2, 22 and 3 spread the free dSTPickup by half the group width
            // each way; for example, dSTPickup 6 with width 0.1 and 100 A gives 570 A to 630 A.
            // Type 0 takes the instantaneous range.
            double dPhaseAMin2 = 0.0;
            double dPhaseAMax2 = 0.0;
            if (tblSTPickupGroup.iSTPickupType == 1)
            {
                dPhaseAMin2 = GetCurrent(tblSTPickup.dCurrentMin, iBreakerAmps, dVoltageMultiplier);
                dPhaseAMax2 = GetCurrent(tblSTPickup.dCurrentMax, iBreakerAmps, dVoltageMultiplier);
            }
            else if (tblSTPickupGroup.iSTPickupType == 11)
            {
                dPhaseAMin2 = GetCurrent(tblSTPickup.dCurrentMin, tblBreakerTrip.iMaxAmps, dVoltageMultiplier);
                dPhaseAMax2 = GetCurrent(tblSTPickup.dCurrentMax, tblBreakerTrip.iMaxAmps, dVoltageMultiplier);
            }
            else if (tblSTPickupGroup.iSTPickupType == 2)
            {
                dPhaseAMin2 = dSTPickup * (1.0 - tblSTPickupGroup.dSTPickupWidth * 0.5) * iBreakerAmps * dVoltageMultiplier;
                dPhaseAMax2 = dSTPickup * (1.0 + tblSTPickupGroup.dSTPickupWidth * 0.5) * iBreakerAmps * dVoltageMultiplier;
            }
            else if (tblSTPickupGroup.iSTPickupType == 22)
            {
                dPhaseAMin2 = dSTPickup * (1.0 - tblSTPickupGroup.dSTPickupWidth * 0.5) * tblBreakerTrip.iMaxAmps * dVoltageMultiplier;
                dPhaseAMax2 = dSTPickup * (1.0 + tblSTPickupGroup.dSTPickupWidth * 0.5) * tblBreakerTrip.iMaxAmps * dVoltageMultiplier;
            }
            else if (tblSTPickupGroup.iSTPickupType == 3)
            {
                dPhaseAMin2 = dSTPickup * (1.0 - tblSTPickupGroup.dSTPickupWidth * 0.5) * dVoltageMultiplier;
                dPhaseAMax2 = dSTPickup * (1.0 + tblSTPickupGroup.dSTPickupWidth * 0.5) * dVoltageMultiplier;
            }
            else if (tblSTPickupGroup.iSTPickupType == 0)
            {
                GetInstCurrent(tblBreakerTrip, tblBreakerInst, dBreakerInst, iBreakerAmps, dVoltageMultiplier, out dPhaseAMin2, out dPhaseAMax2);
            }

            // Unless it comes from the instantaneous range, no ST edge may lie left of its LT
            // edge, so each is raised to its LT counterpart. An equal value later marks that the
            // ST pickup coincides with the LT pickup.
            if (tblSTPickupGroup.iSTPickupType != 0)
            {
                if (dPhaseAMin2 < dThreePhaseLTMin)
                {
                    dPhaseAMin2 = dThreePhaseLTMin;
                }
                if (dPhaseAMax2 < dThreePhaseLTMax)
                {
                    dPhaseAMax2 = dThreePhaseLTMax;
                }
            }

            // When an LT delay line exists, each band follows its own slope and intercept down to
            // its ST pickup edge.
            if (dSlope != 0.0 && dPhaseAMin != 0.0)
            {
                pMinList.Insert(0, GetPoint(dPhaseAMin2, LogLogLine_Y(dSlope, dPhaseAMin, dPhaseAMin2)));
                pMaxList.Insert(0, GetPoint(dPhaseAMax2, LogLogLine_Y(dSlope, dPhaseAMax, dPhaseAMax2)));
            }
            else if (tblLTDelayGroup.iLTDelayType == 4 || tblLTDelayGroup.iLTDelayType == 44)
            {
                int iThermalCurveAmps = iBreakerAmps;
                if (tblLTDelayGroup.iLTDelayType == 44)
                {
                    iThermalCurveAmps = tblBreakerTrip.iMaxAmps;
                }
                // A band whose ST edge equals its LT edge is saved before the call and restored
                // after it, so the thermal curve points are discarded for that band.
                List<XYZ> minLineCopy = null;
                if (dPhaseAMin2 == dThreePhaseLTMin)
                {
                    minLineCopy = new List<XYZ>(pMinList);
                }
                List<XYZ> maxLineCopy = null;
                if (dPhaseAMax2 == dThreePhaseLTMax)
                {
                    maxLineCopy = new List<XYZ>(pMaxList);
                }
                AdjustableBreakerCurve(tblLTDelay.ixBreakerThermalCurve, iThermalCurveAmps, ref pMinList, ref pMaxList, dPhaseAMin2, dPhaseAMax2, dMinTime, 0.0, dVoltageMultiplier, null);
                if (dPhaseAMin2 == dThreePhaseLTMin && minLineCopy != null)
                {
                    pMinList = new List<XYZ>(minLineCopy);
                }
                else
                {
                    // Otherwise, points at the oldest end of the min list that DMUtil.EqualY
                    // reports as level with their neighbour are dropped one at a time. The counter
                    // stops after 11 removals.
                    int s1 = 0;
                    while (pMinList.Count >= 2)
                    {
                        if (DMUtil.EqualY(pMinList[pMinList.Count - 1], pMinList[pMinList.Count - 2]))
                        {
                            pMinList.RemoveAt(pMinList.Count - 1);
                            s1 += 1;
                            if (s1 > 10)
                                break;
                            continue;
                        }
                        break;
                    }
                }
                if (dPhaseAMax2 == dThreePhaseLTMax && maxLineCopy != null)
                {
                    pMaxList = new List<XYZ>(maxLineCopy);
                }
            }
            else
            {
                // With neither an LT delay line nor a thermal curve, the band starts at the ST
                // pickup. Its edges become the reported current range for now, and each list gets
                // a point at dMaxTime to form a vertical top edge.
                dMinCurrent = dPhaseAMin2;
                dMaxCurrent = dPhaseAMax2;
                pMinList.Insert(0, GetPoint(dPhaseAMin2, dMaxTime));
                pMaxList.Insert(0, GetPoint(dPhaseAMax2, dMaxTime));
            }
            #endregion

            #region ST Delay

            // ST delay band in seconds, min and max. Both stay 0 for types not handled here, and
            // later steps read 0 as no ST delay band.
            double dAphaseSlopeMin = 0.0;
            double dAphaseSlopeMax = 0.0;
            if (tblSTDelayGroup.iSTDelayType == 1)
            {
                dAphaseSlopeMin = tblSTDelay.dTimeMin;
                dAphaseSlopeMax = tblSTDelay.dTimeMax;
            }
            else if (tblSTDelayGroup.iSTDelayType == 2)
            {
                // Type 2 subtracts a fixed width below the setting, so dSTDelay 0.3 with width 0.1
                // gives 0.2 s to 0.3 s.
                dAphaseSlopeMin = dSTDelay - tblSTDelayGroup.dSTDelayWidth;
                dAphaseSlopeMax = dSTDelay;
            }
            else if (tblSTDelayGroup.iSTDelayType == 4)
            {
                // Type 4 starts from the same fixed width and then looks for a tolerance row whose
                // time range holds dSTDelay. The values are formatted with the invariant culture,
                // so the SQL text always uses a dot as the decimal point. The result array is read
                // as name and value pairs, and each tolerance found is a fraction of dSTDelay; for
                // example, 0.1 on 0.3 s gives a maximum of 0.33 s.
                dAphaseSlopeMax = dSTDelay;
                dAphaseSlopeMin = dSTDelay - tblSTDelayGroup.dSTDelayWidth;
                if (dbBreakers.SQL("select * from tblSTDelayTolerance where dMinTime <= " + dSTDelay.ToString(CultureInfo.InvariantCulture) + " and dMaxTime >= " + dSTDelay.ToString(CultureInfo.InvariantCulture) + " and ixSTDelayGroup = " + tblBreakerAdjustable.ixSTDelayGroup, out var scalar))
                {
                    if (scalar is object[] arr && arr.Length > 0)
                    {
                        for (int i = 0; i < arr.Length - 1; i++)
                        {
                            if (arr[i].ToString() == "dTolerancePositive")
                            {
                                dAphaseSlopeMax = dSTDelay * (1 + Convert.ToDouble(arr[i + 1]));
                            }
                            else if (arr[i].ToString() == "dToleranceNegative")
                            {
                                dAphaseSlopeMin = dSTDelay * (1 - Convert.ToDouble(arr[i + 1]));
                            }
                        }
                    }
                }
            }
            else if (tblSTDelayGroup.iSTDelayType == 5)
            {
                // Type 5 applies fractional tolerances with minimum absolute widths. dSTDelay 0.1
                // with a negative fraction of 0.1 gives 0.09 s, but a minimum width of 0.02 widens
                // that to 0.08 s. The positive side works the same way.
                dAphaseSlopeMin = dSTDelay * (1 - tblSTDelayGroup.dSTDelayWidthNeg);
                dAphaseSlopeMax = dSTDelay * (1 + tblSTDelayGroup.dSTDelayWidthPos);
                if (dSTDelay - dAphaseSlopeMin < tblSTDelayGroup.dSTDelayWidthNegMin)
                {
                    dAphaseSlopeMin = dSTDelay - tblSTDelayGroup.dSTDelayWidthNegMin;
                }
                if (dAphaseSlopeMax - dSTDelay < tblSTDelayGroup.dSTDelayWidthPosMin)
                {
                    dAphaseSlopeMax = dSTDelay + tblSTDelayGroup.dSTDelayWidthPosMin;
                }
            }
            #endregion

            #region I2t
            // dAphaseMin2 and dAphaseMax2 are the intercepts of the min and max I²t lines.
            // dGFSlope2 holds the min line's slope and dGFDelayMin2 the max line's slope. A slope
            // of -2 on log-log axes is constant I²t. dGFMin2 and dGFMax2 later receive the
            // instantaneous range.
            double dAphaseMin2 = 0.0;
            double dAphaseMax2 = 0.0;

            double dGFMin2 = 0.0;
            double dGFMax2 = 0.0;
            double dGFSlope2 = 0.0;
            double dGFDelayMin2 = 0.0;
            // Any iIxT other than 0, including -1, counts as I²t on.
            if (iIxT != 0)
            {
                // Type 1 passes both lines through the trip amps, at times dIxTValue1 and
                // dIxTValue2.
                if (tblIxTGroup.iIxTType == 1)
                {
                    dAphaseMin2 = LogLogLine_B(-2.0, iBreakerAmps * dVoltageMultiplier, tblIxTGroup.dIxTValue1);
                    dAphaseMax2 = LogLogLine_B(-2.0, iBreakerAmps * dVoltageMultiplier, tblIxTGroup.dIxTValue2);
                    dGFSlope2 = -2.0;
                    dGFDelayMin2 = -2.0;
                }
                else if (tblIxTGroup.iIxTType == 5)
                {
                    // Type 5 takes the slope of both lines from dIxTValue1 and anchors them at the
                    // trip amps, at dIxTValue2 and dIxTValue3.
                    dGFSlope2 = tblIxTGroup.dIxTValue1;
                    dGFDelayMin2 = tblIxTGroup.dIxTValue1;
                    dAphaseMin2 = LogLogLine_B(dGFSlope2, iBreakerAmps * dVoltageMultiplier, tblIxTGroup.dIxTValue2);
                    dAphaseMax2 = LogLogLine_B(dGFDelayMin2, iBreakerAmps * dVoltageMultiplier, tblIxTGroup.dIxTValue3);
                }
                else if (tblIxTGroup.iIxTType == 2)
                {
                    // Type 2 anchors both lines at the ST delay maximum time. The current is
                    // dIxTValue1 times the trip amps, lowered by the fraction dIxTValue2 for the
                    // min line.
                    dAphaseMin2 = LogLogLine_B(-2.0, tblIxTGroup.dIxTValue1 * iBreakerAmps * dVoltageMultiplier * (1.0 - tblIxTGroup.dIxTValue2), dAphaseSlopeMax);
                    dAphaseMax2 = LogLogLine_B(-2.0, tblIxTGroup.dIxTValue1 * iBreakerAmps * dVoltageMultiplier, dAphaseSlopeMax);
                    dGFSlope2 = -2.0;
                    dGFDelayMin2 = -2.0;
                }
                else if (tblIxTGroup.iIxTType == 3)
                {
                    // Type 3 uses the ST delay row's own slopes when they are stored, falling back
                    // to -2. It anchors the lines at the row's current and time limits.
                    if (tblSTDelay.dSlopeMin_IsNil())
                    {
                        dGFSlope2 = -2.0;
                    }
                    else
                    {
                        dGFSlope2 = tblSTDelay.dSlopeMin;
                    }
                    if (tblSTDelay.dSlopeMax_IsNil())
                    {
                        dGFDelayMin2 = -2.0;
                    }
                    else
                    {
                        dGFDelayMin2 = tblSTDelay.dSlopeMax;
                    }
                    dAphaseMin2 = LogLogLine_B(dGFSlope2, GetCurrent(tblSTDelay.dCurrentMin, iBreakerAmps, dVoltageMultiplier), tblSTDelay.dTimeMin);
                    dAphaseMax2 = LogLogLine_B(dGFDelayMin2, GetCurrent(tblSTDelay.dCurrentMax, iBreakerAmps, dVoltageMultiplier), tblSTDelay.dTimeMax);
                }
                else if (tblIxTGroup.iIxTType == 4)
                {
                    // Types 4 and 44 anchor at the ST delay band's min and max times, with
                    // currents scaled by the trip amps for type 4 or by iMaxAmps for type 44.
                    dAphaseMin2 = LogLogLine_B(-2.0, GetCurrent(tblIxTGroup.dIxTValue1, iBreakerAmps, dVoltageMultiplier), dAphaseSlopeMin);
                    dAphaseMax2 = LogLogLine_B(-2.0, GetCurrent(tblIxTGroup.dIxTValue2, iBreakerAmps, dVoltageMultiplier), dAphaseSlopeMax);
                    dGFSlope2 = -2.0;
                    dGFDelayMin2 = -2.0;
                }
                else if (tblIxTGroup.iIxTType == 44)
                {
                    dAphaseMin2 = LogLogLine_B(-2.0, GetCurrent(tblIxTGroup.dIxTValue1, tblBreakerTrip.iMaxAmps, dVoltageMultiplier), dAphaseSlopeMin);
                    dAphaseMax2 = LogLogLine_B(-2.0, GetCurrent(tblIxTGroup.dIxTValue2, tblBreakerTrip.iMaxAmps, dVoltageMultiplier), dAphaseSlopeMax);
                    dGFSlope2 = -2.0;
                    dGFDelayMin2 = -2.0;
                }
                else if (tblIxTGroup.iIxTType == 8)
                {
                    // Type 8 spreads dSTDelay by two fractions, with dIxTValue3 as the smallest
                    // allowed upward spread. For example, dSTDelay 0.2 with both fractions at 0.1
                    // and dIxTValue3 0.05 gives 0.18 s, and 0.25 s instead of 0.22 s. Both times
                    // are then anchored at the trip amps times the group's dSTDelayTime.
                    dAphaseMin2 = dSTDelay * (1.0 - tblIxTGroup.dIxTValue1);
                    dAphaseMax2 = dSTDelay * (1.0 + tblIxTGroup.dIxTValue2);
                    double dIxTValue3 = tblIxTGroup.dIxTValue3;
                    if (dAphaseMax2 - dSTDelay < dIxTValue3)
                    {
                        dAphaseMax2 = dSTDelay + dIxTValue3;
                    }
                    dAphaseMin2 = LogLogLine_B(-2, iBreakerAmps * dVoltageMultiplier * tblSTDelayGroup.dSTDelayTime, dAphaseMin2);
                    dAphaseMax2 = LogLogLine_B(-2, iBreakerAmps * dVoltageMultiplier * tblSTDelayGroup.dSTDelayTime, dAphaseMax2);

                    dGFSlope2 = -2.0;
                    dGFDelayMin2 = -2.0;

                    // Clearing the ST delay band makes the instantaneous section below take its
                    // no-delay paths.
                    dAphaseSlopeMin = 0.0;
                    dAphaseSlopeMax = 0.0;
                }

                // Line-based types add the point where each I²t line meets its ST pickup edge.
                // This needs at least two points already in each list, because the next check
                // reads the second one.
                if (tblIxTGroup.iIxTType != 6 && tblIxTGroup.iIxTType != 7 && tblIxTGroup.iIxTType != 8)
                {
                    pMinList.Insert(0, GetPoint(dPhaseAMin2, LogLogLine_Y(dGFSlope2, dAphaseMin2, dPhaseAMin2)));
                    pMaxList.Insert(0, GetPoint(dPhaseAMax2, LogLogLine_Y(dGFDelayMin2, dAphaseMax2, dPhaseAMax2)));
                    // If that point lies above the previous front, the curve would rise with
                    // current. It is therefore replaced by a point under the previous front,
                    // lowered by dMinTime in Y.
                    if (pMinList.First().Y > pMinList.ElementAt(1).Y)
                    {
                        pMinList.RemoveAt(0);
                        pMinList.Insert(0, new XYZ(pMinList.First().X, pMinList.First().Y - dMinTime, 0.0));
                    }
                    if (pMaxList.First().Y > pMaxList.ElementAt(1).Y)
                    {
                        pMaxList.RemoveAt(0);
                        pMaxList.Insert(0, new XYZ(pMaxList.First().X, pMaxList.First().Y - dMinTime, 0.0));
                    }

                    // The min I²t line ends where it reaches the ST delay minimum time, never
                    // below dMinTime. CutBottomTime trims the list against that point, which is
                    // then added unless the front already equals it. The max band does the same
                    // with the ST delay maximum time, without the dMinTime floor.
                    XYZ p1 = GetPoint(
                        LogLogLine_X(dGFSlope2, dAphaseMin2, dAphaseSlopeMin),
                        Math.Max(dAphaseSlopeMin, dMinTime)
                    );
                    CutBottomTime(ref pMinList, p1);
                    if (!DMUtil.Eq(pMinList.First(), p1))
                    {
                        pMinList.Insert(0, p1);
                    }

                    XYZ p2 = GetPoint(
                        LogLogLine_X(dGFDelayMin2, dAphaseMax2, dAphaseSlopeMax),
                        dAphaseSlopeMax
                    );
                    CutBottomTime(ref pMaxList, p2);
                    if (!DMUtil.Eq(pMaxList.First(), p2))
                    {
                        pMaxList.Insert(0, p2);
                    }
                }
                else
                {
                    GetInstCurrent(tblBreakerTrip, tblBreakerInst, dBreakerInst, iBreakerAmps, dVoltageMultiplier, out dGFMin2, out dGFMax2);
                    if (tblIxTGroup.iIxTType == 6)
                    {
                        AdjustableBreakerCurve(tblIxTGroup.ixBreakerThermalCurve, iBreakerAmps, ref pMinList, ref pMaxList, dGFMin2, dGFMax2, dAphaseSlopeMin, dAphaseSlopeMax, dVoltageMultiplier, doc);
                    }
                    else if (tblIxTGroup.iIxTType == 7)
                    {
                        AdjustableBreakerCurve(tblIxTOn.ixBreakerThermalCurve, iBreakerAmps, ref pMinList, ref pMaxList, dGFMin2, dGFMax2, dAphaseSlopeMin, dAphaseSlopeMax, dVoltageMultiplier, doc);
                    }
                    else if (tblIxTGroup.iIxTType == 8)
                    {
                        // Type 8 builds each I²t line as a two-point list, evaluated from its
                        // intercept at two fixed currents. Both lists are passed in place of a
                        // stored thermal curve.
                        var curvePoints = new List<XYZ>()
                        {
                            GetPoint(GetCurrent(-100, iBreakerAmps, dVoltageMultiplier), LogLogLine_Y(dGFSlope2, dAphaseMin2, 100)),
                            GetPoint(GetCurrent(-10000, iBreakerAmps, dVoltageMultiplier), LogLogLine_Y(dGFSlope2, dAphaseMin2, 10000))
                        };
                        var curvePoints2 = new List<XYZ>()
                        {
                            GetPoint(GetCurrent(-100, iBreakerAmps, dVoltageMultiplier), LogLogLine_Y(dGFSlope2, dAphaseMax2, 100)),
                            GetPoint(GetCurrent(-10000, iBreakerAmps, dVoltageMultiplier), LogLogLine_Y(dGFSlope2, dAphaseMax2, 10000)),
                        };


                        AdjustableBreakerCurve(
                            curvePoints,
                            curvePoints2,
                            iBreakerAmps,
                            ref pMinList,
                            ref pMaxList,
                            dGFMin2,
                            dGFMax2,
                            dAphaseSlopeMin,
                            dAphaseSlopeMax,
                            dVoltageMultiplier,
                            doc
                        );
                    }
                }
            }
            else
            {
                // With I²t off, the ST delay becomes a flat step at the ST pickup edge. A step
                // lower than the current front is added as a new point; otherwise CutBottomTime
                // trims the list against it. A band time of zero adds nothing.
                if (dAphaseSlopeMin != 0.0)
                {
                    XYZ p1 = GetPoint(dPhaseAMin2, Math.Max(dAphaseSlopeMin, dMinTime));
                    if (pMinList.Count == 0 || p1.Y < pMinList[0].Y)
                    {
                        pMinList.Insert(0, p1);
                    }
                    else
                    {
                        CutBottomTime(ref pMinList, p1);
                    }
                }
                if (dAphaseSlopeMax != 0.0)
                {
                    XYZ p2 = GetPoint(dPhaseAMax2, dAphaseSlopeMax);
                    if (pMaxList.Count == 0 || p2.Y < pMaxList[0].Y)
                    {
                        pMaxList.Insert(0, p2);
                    }
                    else
                    {
                        CutBottomTime(ref pMaxList, p2);
                    }
                }
            }
            #endregion

            #region Inst Curve
            // Time, ground and adjustable instantaneous types share this path, and the short type
            // has its own path below. Any other type adds no instantaneous part.
            if (tblBreakerTrip.iInstType == (int)BreakerInstType.eType1Time || tblBreakerTrip.iInstType == (int)BreakerInstType.eType3Ground || tblBreakerTrip.iInstType == (int)BreakerInstType.eType4Adjustable)
            {
                // A time type with no minimum instantaneous current draws no pickup. The band is
                // closed on the right at the fault current, or one decade past the max front when
                // the fault does not lie right of dMinCurrent. Both lists get the same X there.
                if (tblBreakerTrip.iInstType == (int)BreakerInstType.eType1Time && tblBreakerInst.dMinInstCurrent == 0.0)
                {
                    if (dFault > dMinCurrent)
                    {
                        dMaxCurrent = dFault;
                    }
                    else
                    {
                        dMaxCurrent = GetOriginalPoint(pMaxList.ElementAt(0)).X * 10;
                    }
                    pMinList.Insert(0, GetPoint(dMaxCurrent, Math.Max(dAphaseSlopeMin, dMinTime)));
                    pMaxList.Insert(0, new XYZ(pMinList.First().X, pMaxList.First().Y, 0.0));
                }
                else
                {
                    // The instantaneous range bounds the right side of the band: dGFMin2 for the
                    // min band and dGFMax2 for the max band.
                    GetInstCurrent(tblBreakerTrip, tblBreakerInst, dBreakerInst, iBreakerAmps, dVoltageMultiplier, out dGFMin2, out dGFMax2);
                    // Except for ST delay types 3 and 5, a flat ST delay step is added at each
                    // pickup edge, but only where its Y is at most the front's.
                    if (tblSTDelayGroup.iSTDelayType != 3 && tblSTDelayGroup.iSTDelayType != 5)
                    {
                        XYZ p = GetPoint(dGFMin2, Math.Max(dAphaseSlopeMin, dMinTime));
                        if (p.Y.EqLess(pMinList.First().Y))
                        {
                            pMinList.Insert(0, p);
                        }
                        XYZ p2 = GetPoint(dGFMax2, dAphaseSlopeMax);
                        if (p2.Y.EqLess(pMaxList.First().Y))
                        {
                            pMaxList.Insert(0, p2);
                        }
                    }
                    // The min band then drops vertically at its pickup current down to dMinTime.
                    pMinList.Insert(0, GetPoint(dGFMin2, dMinTime));

                    dMaxCurrent = dGFMax2;

                    // instList collects the max band's instantaneous outline, starting at the
                    // maximum instantaneous current at dMaxInstTime. Ground and adjustable types
                    // scale currents by iMaxAmps instead of the trip amps. The ground type also
                    // adds a point level with the start, at the max front's X.
                    bool instFilletDone = false;
                    var instList = new List<XYZ>();
                    int iFilletAmps = iBreakerAmps;
                    XYZ instMin = GetPoint(GetCurrent(tblBreakerInst.dMaxInstCurrent, iBreakerAmps, dVoltageMultiplier), tblBreakerInst.dMaxInstTime);
                    if (tblBreakerTrip.iInstType == (int)BreakerInstType.eType1Time)
                    {
                        instList.Add(instMin);
                    }
                    else if (tblBreakerTrip.iInstType == (int)BreakerInstType.eType3Ground)
                    {
                        iFilletAmps = tblBreakerTrip.iMaxAmps;
                        instList.Add(instMin);
                        instList.Add(new XYZ(pMaxList[0].X, instMin.Y, 0.0));
                    }
                    else if (tblBreakerTrip.iInstType == (int)BreakerInstType.eType4Adjustable)
                    {
                        iFilletAmps = tblBreakerTrip.iMaxAmps;
                        instList.Add(GetPoint(GetCurrent(tblBreakerInst.dMaxInstCurrent, iFilletAmps, dVoltageMultiplier), tblBreakerInst.dMaxInstTime));
                    }

                    // Up to four fillet points, each stored as whether it is set, its current, and
                    // its time; entries that are not set are skipped.
                    var dict = new List<Tuple<bool, double /* value */, double/* key */>>();

                    dict.Add(new Tuple<bool, double /* value */, double /* key */>(!tblBreakerInst.dFilletCurrent1_IsNil(), tblBreakerInst.dFilletCurrent1, tblBreakerInst.dFilletTime1));
                    dict.Add(new Tuple<bool, double /* value */, double /* key */>(!tblBreakerInst.dFilletCurrent2_IsNil(), tblBreakerInst.dFilletCurrent2, tblBreakerInst.dFilletTime2));
                    dict.Add(new Tuple<bool, double /* value */, double /* key */>(!tblBreakerInst.dFilletCurrent3_IsNil(), tblBreakerInst.dFilletCurrent3, tblBreakerInst.dFilletTime3));
                    dict.Add(new Tuple<bool, double /* value */, double /* key */>(!tblBreakerInst.dFilletCurrent4_IsNil(), tblBreakerInst.dFilletCurrent4, tblBreakerInst.dFilletTime4));

                    // Fillets above dMinTime are added in order, and each one moves dMaxCurrent
                    // out to its current. The first fillet at or below dMinTime ends the outline,
                    // and later fillets are ignored. For example, with dMinTime 0.01, fillets at
                    // 0.05 s and 0.005 s give one ordinary point and one point on the 0.01 s line.
                    foreach (var item in dict)
                    {
                        if (!instFilletDone && item.Item1)
                        {
                            double dValue = GetCurrent(item.Item2, iFilletAmps, dVoltageMultiplier);
                            if (item.Item3 > dMinTime)
                            {
                                instList.Insert(0, GetPoint(dValue, item.Item3));
                                dMaxCurrent = dValue;
                            }
                            else
                            {
                                instFilletDone = true;
                                XYZ p = GetPoint(dValue, item.Item3);
                                XYZ intersect = null;
                                if (instList.Count > 0)
                                {
                                    intersect = instList.First();
                                }
                                else if (pMaxList.Count > 0)
                                {
                                    intersect = pMaxList.First();
                                }

                                // The segment from the low fillet to the outline's front is cut by
                                // the horizontal dMinTime line. If that fails, the fillet current
                                // itself is placed on the line.
                                XYZ intersect2 = null;
                                if (intersect != null && DMUtil.Inters(p, intersect, GetPoint(10.0, dMinTime), GetPoint(dMaxTime, dMinTime), out intersect2))
                                {
                                    p = intersect2;
                                }
                                else
                                {
                                    p = GetPoint(dValue, dMinTime);
                                }
                                instList.Insert(0, p);
                                dMaxCurrent = GetOriginalPoint(p).X;
                            }
                        }
                    }

                    // The outline is then extended toward the row's end point, dEndCurrent at
                    // dEndTime, and cut by the vertical line at dFault. The cut is kept only if it
                    // lies right of both fronts. A cut above dMinTime is added as is, while one
                    // below is pulled back to where the segment crosses the dMinTime line.
                    if (instList.Count > 0)
                    {
                        // The fault extension is only tried when the max front's current, in
                        // original units, exceeds dMinTime.
                        if (GetOriginalPoint(pMaxList.First()).X > dMinTime)
                        {
                            XYZ p = null;
                            if (DMUtil.Inters(instList.First(), GetPoint(GetCurrent(tblBreakerInst.dEndCurrent, iFilletAmps, dVoltageMultiplier), tblBreakerInst.dEndTime), GetPoint(dFault, 10.0), GetPoint(dFault, dMaxTime), out p)
                                && p.X > pMaxList.First().X && p.X > instList.First().X)
                            {
                                if (GetOriginalPoint(p).Y > dMinTime)
                                {
                                    instList.Insert(0, p);
                                }
                                else
                                {
                                    XYZ p2 = null;
                                    if (DMUtil.Inters(instList.First(), p, GetPoint(10.0, dMinTime), GetPoint(dMaxTime, dMinTime), out p2)
                                        && p2.X > instList.First().X && p2.X > p.X)
                                    {
                                        instList.Insert(0, p2);
                                    }
                                }
                            }
                        }

                        // Reversed, the outline starts at its base points near the max front and
                        // runs outward to the fillets and the fault point.
                        instList.Reverse();

                        // With an ST delay band, the outline may not start above the max front.
                        // Leading points are dropped while the next one is also above it, and the
                        // first remaining point is replaced by the crossing of its segment with
                        // the horizontal line through the max front.
                        if (dAphaseSlopeMax != 0.0)
                        {
                            if (instList.First().Y > pMaxList.First().Y)
                            {
                                while (instList.Count > 1 && instList.ElementAt(1).Y > pMaxList.First().Y)
                                {
                                    instList.RemoveAt(0);
                                }
                                if (instList.Count > 1)
                                {
                                    XYZ pF = instList.First();
                                    instList.RemoveAt(0);
                                    XYZ p;
                                    if (DMUtil.Inters(pMaxList.First(), pMaxList.First() + new XYZ(1.0, 0.0, 0.0), pF, instList.First(), out p))
                                    {
                                        instList.Insert(0, p);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without an ST delay band, the outline and band join as they are if
                            // both fronts share an X within dMinTime and the max front lies above
                            // the outline. Otherwise the outline is searched segment by segment
                            // for a crossing with the max band's first segment, at or below the
                            // max front. The dot-product test keeps only crossings on the
                            // instCopy[0] side of instCopy[1]. The first hit replaces the first
                            // remaining point; if there is none, only the outline's last point is
                            // kept. This needs two points in pMaxList.
                            if (ZallaNix.Utilities.Extensions.DmExtensions.Eq(pMaxList.First().X, instList.First().X, dMinTime) && pMaxList.First().Y > instList.First().Y)
                            {
                                // do nothing
                            }
                            else
                            {
                                List<XYZ> instCopy = new List<XYZ>(instList);
                                instList.Clear();
                                instList.Add(instCopy.Last());

                                while (instCopy.Count > 1)
                                {
                                    XYZ intersect;
                                    if (DMUtil.Inters(pMaxList[0], pMaxList[1], instCopy[0], instCopy[1], out intersect) && intersect.Y <= pMaxList.First().Y
                                        && (instCopy[0] - instCopy[1]).DotProduct(intersect - instCopy[1]) >= 0.0)
                                    {
                                        instCopy = new List<XYZ>(instCopy);
                                        instCopy.RemoveAt(0);
                                        instCopy.Insert(0, intersect);
                                        instList = instCopy;
                                        break;
                                    }
                                    else
                                    {
                                        instCopy.RemoveAt(0);
                                    }
                                }
                            }
                        }

                        // Reversed back so the far end is in front, the outline is then placed
                        // ahead of the existing max points, which matches the front-insert order
                        // of the lists.
                        instList.Reverse();

                        instList.AddRange(pMaxList);
                        pMaxList = instList;
                    }
                    else
                    {
                        // Without an outline, the max band runs toward the row's end point. It
                        // stops at the fault line when that cut lies right of the front; otherwise
                        // it goes to the end point itself, which then sets dMaxCurrent. An end
                        // current that is not set adds nothing.
                        if (!tblBreakerInst.dEndCurrent_IsNil())
                        {
                            XYZ p;
                            if (DMUtil.Inters(pMaxList.First(),
                                GetPoint(GetCurrent(tblBreakerInst.dEndCurrent, iFilletAmps, dVoltageMultiplier), tblBreakerInst.dEndTime),
                                GetPoint(dFault, 10.0), GetPoint(dFault, dMaxTime), out p)
                                && p.X > pMaxList.First().X)
                            {
                                pMaxList.Insert(0, p);
                            }
                            else
                            {
                                pMaxList.Insert(0, GetPoint(GetCurrent(tblBreakerInst.dEndCurrent, iFilletAmps, dVoltageMultiplier), tblBreakerInst.dEndTime));
                                dMaxCurrent = GetCurrent(tblBreakerInst.dEndCurrent, iFilletAmps, dVoltageMultiplier);
                            }
                        }
                    }

                    // The min band is closed with a point at the max front's X and its own front
                    // height, so both bands end on the same vertical. The reported maximum never
                    // falls below the fault current.
                    pMinList.Insert(0, new XYZ(pMaxList.First().X, pMinList.First().Y, 0.0));
                    dMaxCurrent = Math.Max(dMaxCurrent, dFault);
                }
            }
            else if (tblBreakerTrip.iInstType == (int)BreakerInstType.eType2Short)
            {
                // For the short type, the free dBreakerInst spreads by half the trip row's width
                // each way. It is a multiple of the trip amps when positive and amps when
                // negative. dBreakerInst 10 with width 0.2 and 100 A gives 900 A to 1100 A, and
                // -1000 gives the same range.
                if (dBreakerInst > 0.0)
                {
                    dGFMin2 = dBreakerInst * (1.0 - tblBreakerTrip.dInstWidth * 0.5) * iBreakerAmps * dVoltageMultiplier;
                    dMaxCurrent = dBreakerInst * (1.0 + tblBreakerTrip.dInstWidth * 0.5) * iBreakerAmps * dVoltageMultiplier;
                }
                else
                {
                    dGFMin2 = dBreakerInst * (1.0 - tblBreakerTrip.dInstWidth * 0.5) * -1 * dVoltageMultiplier;
                    dMaxCurrent = dBreakerInst * (1.0 + tblBreakerTrip.dInstWidth * 0.5) * -1 * dVoltageMultiplier;
                }
                XYZ p = GetPoint(dGFMin2, Math.Max(dAphaseSlopeMin, dMinTime));
                if (dAphaseSlopeMin != 0.0)
                {
                    p = GetPoint(dGFMin2, Math.Max(dAphaseSlopeMin, dMinTime));
                }
                else
                {
                    p = GetPoint(dGFMin2, dMinTime);
                }

                // If the step is level with the min front within dMinTime, it becomes the new
                // front. Otherwise, when two points are available, the front segment is cut by the
                // horizontal line through the step, and both the cut and the step are added so the
                // curve turns flat before the pickup. With fewer points the step is added
                // directly.
                if (pMinList.Count == 0 || p.Y.Eq(pMinList[0].Y, dMinTime))
                {
                    pMinList.Insert(0, p);
                }
                else
                {
                    XYZ intersect;
                    if (pMinList.Count > 1
                        && DMUtil.Inters(pMinList[0], pMinList[1], p, new XYZ(p.X + 1, p.Y, 0.0), out intersect))
                    {
                        pMinList.Insert(0, intersect);
                        pMinList.Insert(0, p);
                    }
                    else
                    {
                        pMinList.Insert(0, p);
                    }
                }
                // The min band then drops vertically at its pickup down to dMinTime.
                pMinList.Insert(0, GetPoint(dGFMin2, dMinTime));

                XYZ q;
                // The max step uses the ST delay maximum time. Without a band it reuses the max
                // front, which is then level with itself and inserted again.
                if (dAphaseSlopeMax != 0.0)
                {
                    q = GetPoint(dMaxCurrent, dAphaseSlopeMax);
                }
                else
                {
                    q = pMaxList.First();
                }

                // The max band uses the same joining rule as the min band.
                if (pMaxList.Count == 0
                    || q.Y.Eq(pMaxList[0].Y, dMinTime))
                {
                    pMaxList.Insert(0, q);
                }
                else
                {
                    XYZ intersect;
                    if (pMaxList.Count > 1
                        && DMUtil.Inters(pMaxList[0], pMaxList[1], q, new XYZ(q.X + 1, q.Y, 0.0), out intersect))
                    {
                        pMaxList.Insert(0, intersect);
                        pMaxList.Insert(0, q);
                    }
                    else
                    {
                        pMaxList.Insert(0, q);
                    }
                }

                // When the instantaneous time is below the ST delay maximum, the max band steps
                // down at dMaxCurrent to dMaxInstTime before the fillets.
                if (dAphaseSlopeMax != 0.0
                    && tblBreakerInst.dMaxInstTime < dAphaseSlopeMax)
                {
                    pMaxList.Insert(0, GetPoint(dMaxCurrent, tblBreakerInst.dMaxInstTime));
                }

                // The fillet outline, fault extension and join work as in the other instantaneous
                // path, except that fillets are always scaled by the trip amps here.
                bool instFilletDone = false;
                var instList = new List<XYZ>();
                int iFilletAmps = iBreakerAmps;
                instList.Add(GetPoint(dMaxCurrent, tblBreakerInst.dMaxInstTime));

                var dict = new List<Tuple<bool, double /* value */, double/* key */>>();

                dict.Add(new Tuple<bool, double /* value */, double /* key */>(!tblBreakerInst.dFilletCurrent1_IsNil(), tblBreakerInst.dFilletCurrent1, tblBreakerInst.dFilletTime1));
                dict.Add(new Tuple<bool, double /* value */, double /* key */>(!tblBreakerInst.dFilletCurrent2_IsNil(), tblBreakerInst.dFilletCurrent2, tblBreakerInst.dFilletTime2));
                dict.Add(new Tuple<bool, double /* value */, double /* key */>(!tblBreakerInst.dFilletCurrent3_IsNil(), tblBreakerInst.dFilletCurrent3, tblBreakerInst.dFilletTime3));
                dict.Add(new Tuple<bool, double /* value */, double /* key */>(!tblBreakerInst.dFilletCurrent4_IsNil(), tblBreakerInst.dFilletCurrent4, tblBreakerInst.dFilletTime4));

                foreach(var item in dict)
                {
                    if (!instFilletDone && item.Item1)
                    {
                        double dValue = GetCurrent(item.Item2, iFilletAmps, dVoltageMultiplier);
                        if (item.Item3 > dMinTime)
                        {
                            instList.Insert(0, GetPoint(dValue, item.Item3));
                            dMaxCurrent = dValue;
                        }
                        else
                        {
                            instFilletDone = true;
                            XYZ origP = GetPoint(dValue, item.Item3);

                            XYZ intersect = null;
                            if (instList.Count > 0)
                            {
                                intersect = instList.First();
                            }
                            else if (pMaxList.Count > 0)
                            {
                                intersect = pMaxList.First();
                            }
                            XYZ intersect2 = null;
                            if (intersect != null && DMUtil.Inters(origP, intersect,
                                GetPoint(10.0, dMinTime), GetPoint(dMaxTime, dMinTime),
                                out intersect2))
                            {
                                origP = intersect2;
                            }
                            else
                            {
                                origP = GetPoint(dValue, dMinTime);
                            }

                            instList.Insert(0, origP);

                            dMaxCurrent = GetOriginalPoint(origP).X;
                        }
                    }
                }

                if (instList.Count > 0)
                {
                    if (GetOriginalPoint(pMaxList.First()).X > dMinTime)
                    {
                        // This is the same fault extension as above, except that any cut below
                        // dMinTime is pulled onto the dMinTime line without the extra position
                        // checks.
                        XYZ origP = null;
                        if (DMUtil.Inters(instList.First(), GetPoint(GetCurrent(tblBreakerInst.dEndCurrent, iFilletAmps, dVoltageMultiplier), tblBreakerInst.dEndTime),
                            GetPoint(dFault, 10.0), GetPoint(dFault, dMaxTime),
                            out origP
                            ) && origP.X > pMaxList.First().X && origP.X > instList.First().X)
                        {
                            if (GetOriginalPoint(origP).Y > dMinTime)
                            {
                                instList.Insert(0, origP);
                            }
                            else
                            {
                                XYZ intersect = null;
                                if (DMUtil.Inters(instList.First(), origP, GetPoint(10.0, dMinTime), GetPoint(dMaxTime, dMinTime), out intersect))
                                {
                                    instList.Insert(0, intersect);
                                }
                            }
                        }
                    }

                    instList.Reverse();

                    // The outline joins the max front by the same two rules as in the other
                    // instantaneous path.
                    if (dAphaseSlopeMax != 0.0)
                    {
                        if (instList.First().Y > pMaxList.First().Y)
                        {
                            while (instList.Count > 1 && instList.ElementAt(1).Y > pMaxList.First().Y)
                            {
                                instList.RemoveAt(0);
                            }
                            if (instList.Count > 1)
                            {
                                XYZ i2 = instList.First();
                                instList.RemoveAt(0);
                                XYZ pCut;
                                // The horizontal line through the max front runs from its front
                                // point to a point dMaxTime further right in X.
                                if (DMUtil.Inters(pMaxList.First(), pMaxList.First() + new XYZ(dMaxTime, 0, 0), i2, instList.First(), out pCut))
                                {
                                    instList.Insert(0, pCut);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (pMaxList.First().X.Eq(instList.First().X, dMinTime) && pMaxList.First().Y > instList.First().Y)
                        {
                            // do nothing
                        }
                        else
                        {
                            List<XYZ> instCopy = new List<XYZ>(instList);
                            instList.Clear();
                            instList.Add(instCopy.Last());

                            while (instCopy.Count > 1)
                            {
                                XYZ intersect;
                                if (DMUtil.Inters(pMaxList[0], pMaxList[1], instCopy[0], instCopy[1], out intersect) && intersect.Y <= pMaxList.First().Y
                                    && (instCopy[0] - instCopy[1]).DotProduct(intersect - instCopy[1]) >= 0.0)
                                {
                                    instCopy = new List<XYZ>(instCopy);
                                    instCopy.RemoveAt(0);
                                    instCopy.Insert(0, intersect);
                                    instList = instCopy;
                                    break;
                                }
                                else
                                {
                                    instCopy.RemoveAt(0);
                                }
                            }
                        }
                    }

                    instList.Reverse();

                    instList.AddRange(pMaxList);
                    pMaxList = instList;
                }
                else
                {
                    if (!tblBreakerInst.dEndCurrent_IsNil())
                    {
                        XYZ pEnd;
                        if (DMUtil.Inters(pMaxList.First(),
                            GetPoint(GetCurrent(tblBreakerInst.dEndCurrent, iFilletAmps, dVoltageMultiplier), tblBreakerInst.dEndTime),
                            GetPoint(dFault, 10.0), GetPoint(dFault, dMaxTime), out pEnd)
                            && pEnd.X > pMaxList.First().X)
                        {
                            pMaxList.Insert(0, pEnd);
                        }
                        else
                        {
                            pMaxList.Insert(0, GetPoint(GetCurrent(tblBreakerInst.dEndCurrent, iFilletAmps, dVoltageMultiplier), tblBreakerInst.dEndTime));
                            dMaxCurrent = GetCurrent(tblBreakerInst.dEndCurrent, iFilletAmps, dVoltageMultiplier);
                        }
                    }
                }

                pMinList.Insert(0, new XYZ(pMaxList.First().X, pMinList.First().Y, 0.0));
                dMaxCurrent = Math.Max(dMaxCurrent, dFault);
            }

            // Reversing makes both lists run from their dMaxTime points outward to the
            // high-current end, which is the order the code below relies on.
            pMinList.Reverse();
            pMaxList.Reverse();

            // RemoveDuplicates is given Revit's ShortCurveTolerance, the length below which Revit
            // will not create a line, before segments are built from these points.
            pMinList = RemoveDuplicates(pMinList, doc.Application.ShortCurveTolerance);
            pMaxList = RemoveDuplicates(pMaxList, doc.Application.ShortCurveTolerance);

            pMinList = CheckLine(pMinList);
            pMaxList = CheckLine(pMaxList);

            // When there is a fault current, the bands are cut between the graph X of the fault
            // and the graph X of dMinCurrent. Only X is used, so the time of 1 passed to GetPoint
            // does not matter.
            if (dFault > 0.0)
            {
                XYZ p1 = GetPoint(dFault, 1);
                XYZ p2 = GetPoint(dMinCurrent, 1);
                pMinList = CutAtFault(pMinList, p1.X, p2.X);
                pMaxList = CutAtFault(pMaxList, p1.X, p2.X);

                dMaxCurrent = Math.Max(dMaxCurrent, dFault);
            }

            #endregion

            // Trims the part of the max band's tail that falls below dMinTime. The last segment is
            // cut by the dMinTime line. A cut distinct from the second-last point replaces the
            // last point, sets dMaxCurrent, and also becomes the min band's last point so the
            // bands meet. Otherwise the last point is dropped and the next segment is tried while
            // two points remain.
            XYZ pMinTime = GetPoint(1, dMinTime);
            while (pMaxList.Count > 1 && pMaxList.Last().Y < pMinTime.Y)
            {
                XYZ intersect;
                if (DMUtil.Inters(pMinTime, new XYZ(pMinTime.X + dMaxTime, pMinTime.Y, 0.0), pMaxList.ElementAt(pMaxList.Count - 2), pMaxList.ElementAt(pMaxList.Count - 1), out intersect)
                    && !DMUtil.Eq(intersect, pMaxList.ElementAt(pMaxList.Count - 2)))
                {
                    pMaxList.Add(intersect);
                    pMaxList.RemoveAt(pMaxList.Count - 2);
                    dMaxCurrent = GetOriginalPoint(intersect).X;
                    pMinList.Add(pMaxList.Last());
                    pMinList.RemoveAt(pMinList.Count - 2);
                    break;
                }
                else
                {
                    pMaxList.RemoveAt(pMaxList.Count - 1);
                }
            }

            // A null view only computes the band and the label. With a view, the lists are joined
            // into one loop: a top edge from max to min at dMaxTime, the min band outward, a
            // closing edge to the max band's end, and the max band back inward.
            if (view != null)
            {
                curveList.Add(Line.CreateBound(pMaxList.First(), pMinList.First()));
                AdjustablePointListToCurveList(pMinList, ref curveList, doc.Application.ShortCurveTolerance);
                if (!DMUtil.Eq(pMinList.Last(), pMaxList.Last()))
                {
                    curveList.Add(Line.CreateBound(pMinList.Last(), pMaxList.Last()));
                }
                else
                {
                    // When the ends coincide, no closing edge is drawn. The max band's last point
                    // is swapped for the min band's exact point so the loop stays connected.
                    pMaxList.RemoveAt(pMaxList.Count - 1);
                    pMaxList.Add(pMinList.Last());
                }

                // Reversed so the max band runs back toward its dMaxTime point, closing the loop
                // at the first line's start.
                pMaxList.Reverse();
                AdjustablePointListToCurveList(pMaxList, ref curveList, doc.Application.ShortCurveTolerance);

                var loopList = new List<CurveLoop>();
                CurveLoop loop = null;
                try
                {
                    // If Revit rejects the curves as a loop, the error is shown and the fill is
                    // skipped, but the detail lines below are still drawn.
                    loop = CurveLoop.Create(curveList);
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException)
                {
                    DMUtil.MessageBox("Error creating boundary.");
                }
                if (loop != null)
                {
                    loopList.Add(loop);
                    // The fill type depends on iCount; if none is returned, no filled region is
                    // made.
                    ElementId filledRegionId = GetFilledRegionId(iCount, doc);
                    if (filledRegionId != null)
                    {
                        try
                        {
                            // Each created element is marked editable, returned in elementList,
                            // and tagged with iCurveNum through SetCurveinfo.
                            FilledRegion filledRegion = FilledRegion.Create(doc, filledRegionId, view.Id, loopList);
                            DMUtil.MarkEditable(filledRegion);
                            elementList.Add(filledRegion);

                            SetCurveinfo(filledRegion, iCurveNum);
                        }
                        catch (Autodesk.Revit.Exceptions.ArgumentException)
                        {
                            DMUtil.MessageBox("Error creating fill.");
                        }
                    }
                }

                // Draw detail lines - represented by the items from `curveList`
                CurveArray curveArray = new CurveArray();
                // The same curves are also drawn as detail lines, so the outline appears even when
                // the fill fails.
                foreach (Curve curve in curveList)
                {
                    curveArray.Append(curve);
                }
                if (!curveArray.IsEmpty)
                {
                    DetailCurveArray newLines = doc.Create.NewDetailCurveArray(view, curveArray);
                    foreach (DetailCurve newLine in newLines)
                    {
                        DMUtil.MarkEditable(newLine);
                        elementList.Add(newLine);

                        SetCurveinfo(newLine, iCurveNum);
                    }
                }
            }
            // Reaching this point means every lookup succeeded, even if Revit refused the fill.
            return true;
        }
    }
}
