/*
 * Draws one protective device's time-current band into a Revit view as detail lines, and for
 * breakers also as a filled region. It first locates a chain of breaker-database records
 * (instantaneous, optional thermal curve, trip, base, leaf, and the top group) and builds a label
 * from them. All currents are scaled by a voltage ratio. For a breaker, minimum and maximum
 * polylines are built from the thermal curve points and clipped at the fault current and the
 * instantaneous pickups. They are then closed with a top segment and an instantaneous/fillet
 * section at the bottom, ordered into a loop and filled. For a fuse, only the maximum curve is
 * drawn, as an open polyline. Any failed lookup returns false; the out values are set before the
 * first lookup, so they are defined either way.
 */
using System;
using System.IO;
using System.Resources;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using System.Xml.Linq;

namespace ZallaNix
{
    public partial class TimeCurrentCurve : IDisposable
    {
        /// <summary>
        /// Returns false when the database or any required record lookup fails. On true it has
        /// added the created Revit elements to elementList and the line geometry to curveList.
        /// dMinCurrent and dMaxCurrent report the band's current range, sLabel the display text,
        /// and bFuse whether the fuse branch ran. Each GetCurrent call converts a stored value
        /// using an amp rating and dVolts.
        /// </summary>
        public bool PrintThermalCurve(View view, XYZ pInsertion, int ixBreakerLeaf, int ixBreakerInst, double dBreakerInst, int iBreakerAmps, int iVoltage, int voltageGraph, double dFault, int iCurveNum, int iCount, out ICollection<Element> elementList, out IList<Curve> curveList, out double dMinCurrent, out double dMaxCurrent, out string sLabel, out bool bFuse)
        {
            Document doc = view.Document;
            elementList = new List<Element>();

            // -1 is a sentinel. The min-curve loop tests for it to detect its first point, and the
            // max-curve code tests dMaxCurrent <= 0 to fill it only if nothing set it.
            dMinCurrent = -1;
            dMaxCurrent = -1;
            sLabel = "";
            bFuse = false;
            curveList = new List<Curve>();

            // The table objects below are all built on dbBreakers, so the connection must succeed
            // first.
            if (!ConnectToBreakerDatabase())
                return false;
            // dVolts is 1 unless both voltages are nonzero. For example, iVoltage 480 and
            // voltageGraph 240 give 2.0. That ratio is passed into every GetCurrent call and
            // multiplies a caller-supplied fault current directly.
            double dVolts = 1;
            if (iVoltage != 0 && voltageGraph != 0)
            {
                dVolts = ((double)iVoltage) / voltageGraph;
            }

            // Each table wrapper shares the same database. A Seek positions it on one record and
            // exposes that record's fields, which the later lines read.
            tblBreakerInst tblbreakerinst = new tblBreakerInst(dbBreakers);
            tblBreakerThermalCurve tblbreakerthermalcurve = new tblBreakerThermalCurve(dbBreakers);
            tblBreakerTrip tblbreakertrip = new tblBreakerTrip(dbBreakers);
            tblBreakerLeaf tblbreakerleaf = new tblBreakerLeaf(dbBreakers);
            tblBreakerBase tblbreakerbase = new tblBreakerBase(dbBreakers);
            tblBreakerGroup tblbreakergroup = new tblBreakerGroup(dbBreakers);

            if (!tblbreakerinst.Seek(ixBreakerInst))
                return false;

            // A missing thermal curve is not an error. bThermal chooses between the curve-driven
            // polylines and the straight vertical fallback.
            bool bThermal = tblbreakerthermalcurve.Seek(tblbreakerinst.ixBreakerThermalCurve);

            // The trip record is found by the leaf and instantaneous pair. Its base must match the
            // leaf's base, or the combination is rejected as inconsistent.
            if (!tblbreakertrip.SeekLeafInst(ixBreakerLeaf, ixBreakerInst))
                return false;
            if (!tblbreakerbase.Seek(tblbreakertrip.ixBreakerBase))
                return false;
            if (!tblbreakerleaf.Seek(ixBreakerLeaf))
                return false;
            if (tblbreakerbase.ixBreakerBase != tblbreakerleaf.ixBreakerBase)
                return false;

            if (!tblbreakergroup.Seek(tblbreakerleaf.ixBreakerGroup))
                return false;

            int ixBreakerTrip;

            // The trip index must resolve for this base, amp rating and voltage, or nothing is
            // drawn.
            if (!ixBreakerTrip_fromBreakerBase(tblbreakerbase.ixBreakerBase, tblbreakertrip.ixBreakerTrip, iBreakerAmps, iVoltage, out ixBreakerTrip))
                return false;

            // Adjusts the instantaneous record by ref for the chosen amps and setting. It must run
            // before any of its min/max/end currents are converted below.
            UpdateMinMaxInst(ref tblbreakerinst, iBreakerAmps, dBreakerInst, tblbreakertrip);

            // A zero fault means none was given, so the device's end current is used. Otherwise
            // the given fault is scaled, e.g. 10000 with dVolts 2 becomes 20000.
            if (dFault == 0)
            {
                dFault = GetCurrent(tblbreakerinst.dEndCurrent, iBreakerAmps, dVolts);
            }
            else
            {
                dFault *= dVolts;
            }
            // Walks up the group hierarchy through ixBreakerGroupAbove until a Seek fails.
            // curIndex is left on the topmost group reached. The 1000-step cap stops the loop if
            // the parent links form a cycle.
            tblBreakerGroup ingroup = new tblBreakerGroup(dbBreakers);
            int curIndex = tblbreakergroup.ixBreakerGroup;
            if (!ingroup.Seek(curIndex))
                return false;
            int totBreak = 0;
            while (ingroup.Seek(ingroup.ixBreakerGroupAbove))
            {
                curIndex = ingroup.ixBreakerGroup;
                totBreak++;
                if (totBreak > 1000) break; // 1000 is an arbitrary number.
            }
            // Repositions the main group table on the top group, so the label shows that group's
            // name.
            if (!tblbreakergroup.Seek(curIndex))
                return false;

            // The label has upper-cased lines: group name, leaf display name (passed through
            // AddNewLines), and trip rating, e.g. "TRIP RATING: 100A".
            sLabel = tblbreakergroup.sName.ToUpper() + "\n" + AddNewLines(tblbreakerleaf.sDisplayName).ToUpper() + "\nTRIP RATING: " + iBreakerAmps.ToString() + "A";
            if (!tblbreakerbase.bFuse)
            {
                // Time and adjustable instantaneous types show the record's display name. Short
                // and ground types show dBreakerInst instead: a positive value is printed plain,
                // and zero or negative is printed as its absolute value with "A", e.g. -800 gives
                // "INST PICKUP: 800A".
                if (tblbreakertrip.iInstType == (int)BreakerInstType.eType1Time || tblbreakertrip.iInstType == (int)BreakerInstType.eType4Adjustable)
                {
                    if (tblbreakerinst.sDisplayName != "")
                    {
                        sLabel += "\nINST PICKUP: " + tblbreakerinst.sDisplayName;
                    }
                }
                else if (tblbreakertrip.iInstType == (int)BreakerInstType.eType2Short || tblbreakertrip.iInstType == (int)BreakerInstType.eType3Ground)
                {
                    if (dBreakerInst > 0)
                    {
                        sLabel += "\nINST PICKUP: " + dBreakerInst.ToString("0.####");
                    }
                    else
                    {
                        sLabel += "\nINST PICKUP: " + Math.Abs(dBreakerInst).ToString("0.####") + "A";
                    }
                }
                // Adjustable instantaneous types base their pickup and fillet currents on the
                // trip's maximum amps rather than the breaker rating.
                int iInstAmps = iBreakerAmps;
                if (tblbreakertrip.iInstType == (int)BreakerInstType.eType4Adjustable)
                {
                    iInstAmps = tblbreakertrip.iMaxAmps;
                }

                double minInstC = GetCurrent(tblbreakerinst.dMinInstCurrent, iInstAmps, dVolts);
                double maxInstC = GetCurrent(tblbreakerinst.dMaxInstCurrent, iInstAmps, dVolts);

                List<XYZ> minllist = new List<XYZ>();
                List<XYZ> maxllist = new List<XYZ>();

                // bBreak and bBreak1 record that the min and max polylines were already terminated
                // inside their loops. That stops further points and skips the later extension to
                // the pickup lines.
                bool bBreak = false;
                bool bBreak1 = false;
                // End times start at dMaxTime and are replaced by the first curve key when a curve
                // exists. Their comparison with dMaxTime picks how each polyline is closed at the
                // top.
                double endMinTime = dMaxTime;
                double endMaxTime = dMaxTime;
                if (bThermal)
                {
                    // Points are inserted at index 0, so after the loop First() is the last point
                    // visited (the low-time, pickup end) and Last() is the first point visited
                    // (the top end).
                    endMinTime = tblbreakerthermalcurve.minList.First().Key;
                    double current = 0;
                    foreach (KeyValuePair<double, double> pair in tblbreakerthermalcurve.minList)
                    {
                        if (bBreak)
                            break;
                        else
                        {
                            current = GetCurrent(pair.Value, iBreakerAmps, dVolts);
                            // The first visited point fixes dMinCurrent. If the fault current is
                            // below that point and an end current exists, the fault is raised to
                            // the end current so the band can reach it.
                            if (dMinCurrent == -1)
                            {
                                dMinCurrent = current;
                                if (dFault < dMinCurrent && !tblbreakerinst.dEndCurrent_IsNil())
                                {
                                    dFault = GetCurrent(tblbreakerinst.dEndCurrent, iBreakerAmps, dVolts);
                                }
                            }

                            // This point lies beyond the fault current while still short of the
                            // min pickup (or the fault is below pickup). The segment from the
                            // previous point is cut where it crosses the vertical line at the
                            // fault current, and the curve ends there.
                            if (current > dFault && (current < minInstC || dFault < minInstC))
                            {
                                if (minllist.Count > 0)
                                {
                                    if (minllist.First().X != dFault)
                                    {
                                        XYZ pt;
                                        // GetPoint(dFault, 10) to GetPoint(dFault, dMaxTime)
                                        // serves as a vertical line at the fault current, used by
                                        // every fault clip in this method.
                                        if (DMUtil.Inters(GetPoint(current, pair.Key), minllist.First(), GetPoint(dFault, 10), GetPoint(dFault, dMaxTime), out pt))
                                        {
                                            minllist.Insert(0, pt);
                                            bBreak = true;
                                        }
                                    }
                                }
                            }
                            else if (current < minInstC || tblbreakerinst.dMinInstCurrent_IsNil())
                            {
                                // A point below the min pickup is kept unless its time is under
                                // dMinTime. In that case the segment from the previous point is
                                // cut at the horizontal dMinTime line and the curve ends.
                                if (pair.Key < dMinTime)
                                {
                                    XYZ pt;
                                    if (DMUtil.Inters(minllist.First(), GetPoint(current, pair.Key), GetPoint(10, dMinTime), GetPoint(dMaxTime, dMinTime), out pt))
                                    {
                                        minllist.Insert(0, pt);
                                    }
                                    bBreak = true;
                                }
                                else
                                {
                                    minllist.Insert(0, GetPoint(current, pair.Key));
                                }
                            }
                            else
                            {
                                // The point is at or past the min pickup. As the first point, the
                                // curve becomes a single point at the pickup current at dMaxTime.
                                // Otherwise the last segment is cut at dMinTime if the point's
                                // time is below it, or at the pickup's vertical line, and the
                                // curve ends.
                                if (minllist.Count == 0)
                                {
                                    minllist.Add(GetPoint(minInstC, dMaxTime));
                                    bBreak = true;
                                }
                                else
                                {
                                    if (pair.Key < dMinTime)
                                    {
                                        XYZ pt;
                                        if (DMUtil.Inters(minllist.First(), GetPoint(current, pair.Key), GetPoint(10, dMinTime), GetPoint(dMaxTime, dMinTime), out pt))
                                        {
                                            minllist.Insert(0, pt);
                                        }
                                    }
                                    else
                                    {
                                        XYZ pt;
                                        if (DMUtil.Inters(minllist.First(), GetPoint(current, pair.Key), GetPoint(minInstC, 10), GetPoint(minInstC, dMaxTime), out pt))
                                        {
                                            minllist.Insert(0, pt);
                                        }
                                    }
                                    bBreak = true;
                                }
                            }
                        }
                    }

                    #region Max Thermal
                    // Same scheme for the max curve, but it is clipped only at the fault current
                    // and the max pickup, not at dMinTime.
                    endMaxTime = tblbreakerthermalcurve.maxList.First().Key;
                    foreach (KeyValuePair<double, double> pair in tblbreakerthermalcurve.maxList)
                    {
                        if (bBreak1)
                            break;
                        else
                        {
                            current = GetCurrent(pair.Value, iBreakerAmps, dVolts);
                            if (current > dFault && dFault < maxInstC)
                            {
                                if (maxllist.Count > 0)
                                {
                                    if (maxllist.First().X != dFault)
                                    {
                                        XYZ pt;
                                        if (DMUtil.Inters(GetPoint(current, pair.Key), maxllist.First(), GetPoint(dFault, 10), GetPoint(dFault, dMaxTime), out pt))
                                        {
                                            maxllist.Insert(0, pt);
                                            bBreak1 = true;
                                        }
                                    }
                                }
                            }
                            else if (current < maxInstC || tblbreakerinst.dMaxInstCurrent_IsNil())
                            {
                                maxllist.Insert(0, GetPoint(current, pair.Key));
                            }
                            else
                            {
                                if (maxllist.Count > 0)
                                {
                                    XYZ pt;
                                    if (DMUtil.Inters(maxllist.First(), GetPoint(current, pair.Key), GetPoint(maxInstC, 10), GetPoint(maxInstC, dMaxTime), out pt))
                                    {
                                        maxllist.Insert(0, pt);
                                    }
                                    bBreak1 = true;
                                }
                            }
                        }
                    }
                    // current still holds the last value converted in the max loop, which becomes
                    // dMaxCurrent if nothing set it yet.
                    if (dMaxCurrent <= 0)
                    {
                        dMaxCurrent = current;
                    }
                    #endregion // Max Thermal
                }
                else // No breaker curve file, so we at least run straight out to minInstC for Min
                {
                    // Without a thermal curve, both edges are vertical lines from time 1000 up to
                    // dMaxTime. The max edge sits at the fault current when that lies between the
                    // pickups, else at the max pickup. Both flags are set and both end times equal
                    // dMaxTime, so the later code adds no extension and closes using the last
                    // points as they are.
                    minllist.Add(GetPoint(minInstC, 1000));
                    minllist.Add(GetPoint(minInstC, dMaxTime));

                    if (dFault < maxInstC && dFault > minInstC)
                    {
                        maxllist.Add(GetPoint(dFault, 1000));
                        maxllist.Add(GetPoint(dFault, dMaxTime));
                    }
                    else
                    {
                        maxllist.Add(GetPoint(maxInstC, 1000));
                        maxllist.Add(GetPoint(maxInstC, dMaxTime));
                    }
                    bBreak = true;
                    bBreak1 = true;

                    endMinTime = dMaxTime;
                    endMaxTime = dMaxTime;

                    dMinCurrent = minInstC;
                }

                // When the min loop ran out of points without ending, its first segment is
                // extended to the min pickup's vertical line. If the two do not meet, a horizontal
                // step to the pickup's X at the first point's height is added. This needs at least
                // two points.
                if (!bBreak) // Did not break in loop. Continue lines to left to pickup
                {
                    if (!tblbreakerinst.dMinInstCurrent_IsNil())
                    {
                        XYZ pt;
                        if (DMUtil.Inters(minllist.First(), minllist[1], GetPoint(minInstC, 10), GetPoint(minInstC, dMaxTime), out pt))
                        {
                            minllist.Insert(0, pt);
                        }
                        else
                        {
                            minllist.Insert(0, new XYZ(GetPoint(minInstC, 2).X, minllist.First().Y, 0));
                        }
                    }
                }

                // An empty max list gets a single point at the fault current, level with the min
                // curve's top point, so the closing code has an endpoint.
                if (maxllist.Count == 0)
                {
                    maxllist.Add(new XYZ(GetPoint(dFault, 2).X, minllist.Last().Y, 0));
                }

                // Same extension for the max curve, done only with at least two points because it
                // uses maxllist[1].
                if (!bBreak1 && maxllist.Count > 1)
                {
                    if (!tblbreakerinst.dMaxInstCurrent_IsNil())
                    {
                        XYZ pt;
                        if (DMUtil.Inters(maxllist.First(), maxllist[1], GetPoint(maxInstC, 10), GetPoint(maxInstC, dMaxTime), out pt))
                        {
                            maxllist.Insert(0, pt);
                        }
                        else
                        {
                            maxllist.Insert(0, new XYZ(GetPoint(maxInstC, 2).X, maxllist.First().Y, 0));
                        }
                    }
                }

                XYZ p1;
                // Closes the min curve's top end at the dMaxTime level. If the curve stops below
                // that level, a vertical segment is added up to it, or the last point is replaced
                // when they coincide. If the curve runs past it, the list is reversed so the top
                // segment is first, that segment is cut at dMaxTime (or its X is kept at dMaxTime
                // height), and the list is reversed back.
                if (endMinTime < dMaxTime)
                {
                    p1 = new XYZ(minllist.Last().X, GetPoint(1, dMaxTime).Y, 0);
                    if (!DMUtil.Eq(p1, minllist.Last()))
                    {
                        curveList.Add(Line.CreateBound(minllist.Last(), p1));
                    }
                    else
                    {
                        minllist.RemoveAt(minllist.Count - 1);
                        minllist.Add(p1);
                    }
                }
                else if (endMinTime > dMaxTime)
                {
                    minllist.Reverse();
                    XYZ point;
                    if (minllist.Count > 1 && DMUtil.Inters(minllist[0], minllist[1], GetPoint(10, dMaxTime), GetPoint(dMaxTime, dMaxTime), out point))
                    {
                        minllist.RemoveAt(0);
                        minllist.Insert(0, point);
                        minllist.Reverse();
                        p1 = point;
                    }
                    else
                    {
                        p1 = new XYZ(minllist[0].X, GetPoint(1, dMaxTime).Y, 0);
                        minllist.RemoveAt(0);
                        minllist.Insert(0, p1);
                        minllist.Reverse();
                    }
                }
                else
                {
                    p1 = minllist.Last();
                }

                XYZ p2;
                // Mirror of the min-curve closing for the max curve. The vertical line is created
                // from p2 down to the curve so the segment directions chain for sorting later.
                if (endMaxTime < dMaxTime)
                {
                    p2 = new XYZ(maxllist.Last().X, GetPoint(1, dMaxTime).Y, 0);
                    if (!DMUtil.Eq(p2, maxllist.Last()))
                    {
                        curveList.Add(Line.CreateBound(p2, maxllist.Last()));
                    }
                    else
                    {
                        maxllist.RemoveAt(maxllist.Count - 1);
                        maxllist.Add(p2);
                    }
                }
                else if (endMaxTime > dMaxTime)
                {
                    maxllist.Reverse();
                    XYZ point;
                    if (maxllist.Count > 1 && DMUtil.Inters(maxllist[0], maxllist[1], GetPoint(10, dMaxTime), GetPoint(dMaxTime, dMaxTime), out point))
                    {
                        maxllist.RemoveAt(0);
                        maxllist.Insert(0, point);
                        maxllist.Reverse();
                        p2 = point;
                    }
                    else
                    {
                        p2 = new XYZ(maxllist[0].X, GetPoint(1, dMaxTime).Y, 0);
                        maxllist.RemoveAt(0);
                        maxllist.Insert(0, p2);
                        maxllist.Reverse();
                    }
                }
                else
                {
                    p2 = maxllist.Last();
                }

                // The top edge of the band joins the closed ends of the two curves.
                curveList.Add(Line.CreateBound(p1, p2));

                if (minllist.Count > 1)
                {
                    AddLines(minllist, ref curveList);
                }

                // max is the bottom corner on the min side: the min pickup at dMinTime, moved
                // right to the min curve's first X when the pickup lies left of it.
                XYZ max = GetPoint(minInstC, dMinTime);
                if (max.X < minllist.First().X)
                {
                    max = new XYZ(minllist.First().X, max.Y, 0);
                }
                if (maxllist.Count > 1)
                {
                    AddLines(maxllist, ref curveList);
                }
                // When the fault current lies above the minimum, it becomes the band's reported
                // maximum current.
                if (dFault > dMinCurrent)
                {
                    dMaxCurrent = dFault;
                }

                #region Fillets
                // Fillet currents use the same amp base and voltage scaling as the pickups.
                // dMaxCurv is the same conversion as maxInstC.
                double dF1 = GetCurrent(tblbreakerinst.dFilletCurrent1, iInstAmps, dVolts);
                double dF2 = GetCurrent(tblbreakerinst.dFilletCurrent2, iInstAmps, dVolts);
                double dF3 = GetCurrent(tblbreakerinst.dFilletCurrent3, iInstAmps, dVolts);
                double dF4 = GetCurrent(tblbreakerinst.dFilletCurrent4, iInstAmps, dVolts);
                double dMaxCurv = GetCurrent(tblbreakerinst.dMaxInstCurrent, iInstAmps, dVolts);

                // The bottom of the band depends on the fault current. Below the min pickup, the
                // two curves' first points are joined directly. Between the pickups, the band
                // drops to the fault current at dMinTime. At or beyond the max pickup, the full
                // instantaneous and fillet section is drawn.
                if (dFault < minInstC)
                {
                    curveList.Add(Line.CreateBound(minllist.First(), maxllist.First()));
                }
                else if (dFault < maxInstC)
                {
                    // gp is the bottom corner at the fault current. The band goes max → gp → max
                    // curve start, unless gp coincides with max.
                    XYZ gp = GetPoint(dFault, dMinTime);
                    if (!DMUtil.Eq(max, gp))
                    {
                        if (!DMUtil.Eq(max, minllist.First()))
                        {
                            curveList.Add(Line.CreateBound(max, minllist.First()));
                        }
                        curveList.Add(Line.CreateBound(max, gp));
                        curveList.Add(Line.CreateBound(gp, maxllist.First()));
                    }
                    else
                    {
                        curveList.Add(Line.CreateBound(minllist.First(), maxllist.First()));
                    }
                }
                else
                {
                    // This fillet branch is taken when a max instantaneous time exists and the
                    // fault current lies below at least one nonzero fillet current, so the fillet
                    // section must be truncated at the fault current.
                    if ((!tblbreakerinst.dMaxInstTime_IsNil()) && ((dF4 != 0 && dFault < dF4) || (dF3 != 0 && dFault < dF3) || (dF2 != 0 && dFault < dF2) || (dF1 != 0 && dFault < dF1)))
                    {
                        double time = tblbreakerinst.dMaxInstTime;
                        XYZ f1 = GetPoint(dFault, dMinTime);

                        if (!DMUtil.Eq(max, minllist.First()))
                        {
                            curveList.Add(Line.CreateBound(max, minllist.First()));
                        }

                        // maxInst is the max pickup at the max instantaneous time. It is joined to
                        // the max curve's first point, or replaced by it when they coincide, which
                        // keeps every segment of nonzero length.
                        XYZ maxInst = GetPoint(dMaxCurv, time);
                        if (!DMUtil.Eq(maxllist.First(), maxInst))
                        {
                            curveList.Add(Line.CreateBound(maxllist.First(), maxInst));
                        }
                        else
                        {
                            maxInst = maxllist.First();
                        }

                        // The most complete fillet set whose next-lower fillet current the fault
                        // exceeds is used. The fillet segment containing the fault current is cut
                        // at its vertical line, and CheckFilletPoints returns the point sequence,
                        // possibly updating dMaxCurrent. The sequence is prefixed with the old
                        // maxInst and drawn, and its last point becomes the new maxInst.
                        if (dF4 != 0 && !tblbreakerinst.dFilletTime4_IsNil() && dF3 != 0 && dFault > dF3 && !tblbreakerinst.dFilletTime3_IsNil() && dF2 != 0 && !tblbreakerinst.dFilletTime2_IsNil() && dF1 != 0 && !tblbreakerinst.dFilletTime1_IsNil())
                        {
                            XYZ xp = maxInst;
                            XYZ pt;
                            List<XYZ> pts;
                            // These intersections use raw current/time pairs built from the fillet
                            // fields, not GetPoint results. The resulting point is passed to
                            // CheckFilletPoints like the other fillet points.
                            if (DMUtil.Inters(new XYZ(dF3, tblbreakerinst.dFilletTime3, 0), new XYZ(dF4, tblbreakerinst.dFilletTime4, 0), new XYZ(dFault, 10, 0), new XYZ(dFault, dMaxTime, 0), out pt))
                            {
                                pts = CheckFilletPoints(new XYZ(dF1, tblbreakerinst.dFilletTime1, 0), new XYZ(dF2, tblbreakerinst.dFilletTime2, 0), new XYZ(dF3, tblbreakerinst.dFilletTime3, 0), pt, ref dMaxCurrent);
                            }
                            else
                            {
                                pts = CheckFilletPoints(new XYZ(dF1, tblbreakerinst.dFilletTime1, 0), new XYZ(dF2, tblbreakerinst.dFilletTime2, 0), new XYZ(dF3, tblbreakerinst.dFilletTime3, 0), ref dMaxCurrent);

                            }
                            maxInst = pts.Last();
                            pts.Insert(0, xp);
                            AddLines(pts, ref curveList);
                        }
                        else if (dF3 != 0 && !tblbreakerinst.dFilletTime3_IsNil() && dF2 != 0 && dFault > dF2 && !tblbreakerinst.dFilletTime2_IsNil() && dF1 != 0 && !tblbreakerinst.dFilletTime1_IsNil())
                        {
                            XYZ xp = maxInst;
                            XYZ pt;
                            List<XYZ> pts;
                            if (DMUtil.Inters(new XYZ(dF2, tblbreakerinst.dFilletTime2, 0), new XYZ(dF3, tblbreakerinst.dFilletTime3, 0), new XYZ(dFault, 10, 0), new XYZ(dFault, dMaxTime, 0), out pt))
                            {
                                pts = CheckFilletPoints(new XYZ(dF1, tblbreakerinst.dFilletTime1, 0), new XYZ(dF2, tblbreakerinst.dFilletTime2, 0), pt, ref dMaxCurrent);
                            }
                            else
                            {
                                pts = CheckFilletPoints(new XYZ(dF1, tblbreakerinst.dFilletTime1, 0), new XYZ(dF2, tblbreakerinst.dFilletTime2, 0), ref dMaxCurrent);
                            }
                            maxInst = pts.Last();
                            pts.Insert(0, xp);
                            AddLines(pts, ref curveList);
                        }
                        else if (dF2 != 0 && !tblbreakerinst.dFilletTime2_IsNil() && dF1 != 0 && dFault > dF1 && !tblbreakerinst.dFilletTime1_IsNil())
                        {
                            XYZ xp = maxInst;
                            XYZ pt;
                            List<XYZ> pts;
                            if (DMUtil.Inters(new XYZ(dF1, tblbreakerinst.dFilletTime1, 0), new XYZ(dF2, tblbreakerinst.dFilletTime2, 0), new XYZ(dFault, 10, 0), new XYZ(dFault, dMaxTime, 0), out pt))
                            {
                                pts = CheckFilletPoints(new XYZ(dF1, tblbreakerinst.dFilletTime1, 0), pt, ref dMaxCurrent);
                            }
                            else
                            {
                                pts = CheckFilletPoints(new XYZ(dF1, tblbreakerinst.dFilletTime1, 0), ref dMaxCurrent);
                            }
                            maxInst = pts.Last();
                            pts.Insert(0, xp);
                            AddLines(pts, ref curveList);
                        }
                        else if (dF1 != 0 && !tblbreakerinst.dFilletTime1_IsNil())
                        {
                            XYZ xp = maxInst;
                                    
                            XYZ pt;
                            // With only one fillet, the line from maxInst (turned back into raw
                            // values by GetOriginalPoint) to the fillet point is cut at the fault
                            // current. If they do not meet, nothing is added and maxInst stays.
                            if (DMUtil.Inters(GetOriginalPoint(xp), new XYZ(dF1, tblbreakerinst.dFilletTime1, 0), new XYZ(dFault, 10, 0), new XYZ(dFault, dMaxTime, 0), out pt))
                            {
                                List<XYZ> pts = CheckFilletPoints(pt, ref dMaxCurrent);
                                maxInst = pts.Last();
                                // Segments no longer than the application's ShortCurveTolerance
                                // are skipped because Revit cannot create lines that short, so the
                                // endpoint is collapsed instead.
                                if (xp.DistanceTo(maxInst) > doc.Application.ShortCurveTolerance)
                                {
                                    curveList.Add(Line.CreateBound(xp, maxInst));
                                }
                                else
                                {
                                    maxInst = xp;
                                }
                            }
                        }

                        // Finishes at the fault current. If maxInst is not level with f1, the band
                        // drops to f1 and runs across to max. If they are level, maxInst joins max
                        // directly.
                        if (!DMUtil.EqualY(maxInst, f1))
                        {
                            if (maxInst.DistanceTo(f1) > doc.Application.ShortCurveTolerance)
                            {
                                curveList.Add(Line.CreateBound(maxInst, f1));
                            }
                            else
                            {
                                maxInst = f1;
                            }
                            curveList.Add(Line.CreateBound(max, f1));
                        }
                        else
                        {
                            curveList.Add(Line.CreateBound(maxInst, max));
                        }
                    }
                    else if (tblbreakerinst.dMinInstCurrent_IsNil() && tblbreakerinst.dMaxInstCurrent_IsNil())
                    {
                        // With neither pickup defined, the curves' first points are joined by a
                        // right-angle corner at the max curve's X and the min curve's height.
                        if (!DMUtil.Eq(minllist.First(), maxllist.First()))
                        {
                            XYZ p3 = new XYZ(maxllist.First().X, minllist.First().Y, 0);
                            curveList.Add(Line.CreateBound(maxllist.First(), p3));
                            curveList.Add(Line.CreateBound(minllist.First(), p3));
                        }
                    }
                    else
                    {
                        // General case with the fault current beyond every fillet. The full fillet
                        // section is drawn, and the end is found afterwards by cutting toward the
                        // end current.
                        if (!DMUtil.Eq(max, minllist.First()))
                        {
                            curveList.Add(Line.CreateBound(max, minllist.First()));
                        }

                        XYZ maxInst;
                        if (!tblbreakerinst.dMaxInstTime_IsNil())
                        {
                            maxInst = GetPoint(dMaxCurv, tblbreakerinst.dMaxInstTime);
                            if (!DMUtil.Eq(maxllist.First(), maxInst))
                            {
                                curveList.Add(Line.CreateBound(maxllist.First(), maxInst));
                            }
                            else
                            {
                                maxInst = maxllist.First();
                            }

                            // Fillet sets are tried from four down to one, each requiring nonzero
                            // currents and defined times for all fillets used. The points come
                            // from CheckFilletPoints, prefixed with the previous maxInst.
                            if (dF4 != 0 && !tblbreakerinst.dFilletTime4_IsNil() && dF3 != 0 && !tblbreakerinst.dFilletTime3_IsNil() && dF2 != 0 && !tblbreakerinst.dFilletTime2_IsNil() && dF1 != 0 && !tblbreakerinst.dFilletTime1_IsNil())
                            {
                                XYZ xp = maxInst;
                                List<XYZ> pts = CheckFilletPoints(new XYZ(dF1, tblbreakerinst.dFilletTime1, 0), new XYZ(dF2, tblbreakerinst.dFilletTime2, 0), new XYZ(dF3, tblbreakerinst.dFilletTime3, 0), new XYZ(dF4, tblbreakerinst.dFilletTime4, 0), ref dMaxCurrent);
                                maxInst = pts.Last();
                                pts.Insert(0, xp);
                                AddLines(pts, ref curveList);
                            }
                            else if (dF3 != 0 && !tblbreakerinst.dFilletTime3_IsNil() && dF2 != 0 && !tblbreakerinst.dFilletTime2_IsNil() && dF1 != 0 && !tblbreakerinst.dFilletTime1_IsNil())
                            {
                                XYZ xp = maxInst;
                                List<XYZ> pts = CheckFilletPoints(new XYZ(dF1, tblbreakerinst.dFilletTime1, 0), new XYZ(dF2, tblbreakerinst.dFilletTime2, 0), new XYZ(dF3, tblbreakerinst.dFilletTime3, 0), ref dMaxCurrent);
                                maxInst = pts.Last();
                                pts.Insert(0, xp);
                                AddLines(pts, ref curveList);
                            }
                            else if (dF2 != 0 && !tblbreakerinst.dFilletTime2_IsNil() && dF1 != 0 && !tblbreakerinst.dFilletTime1_IsNil())
                            {
                                XYZ xp = maxInst;
                                List<XYZ> pts = CheckFilletPoints(new XYZ(dF1, tblbreakerinst.dFilletTime1, 0), new XYZ(dF2, tblbreakerinst.dFilletTime2, 0), ref dMaxCurrent);
                                maxInst = pts.Last();
                                pts.Insert(0, xp);
                                AddLines(pts, ref curveList);
                            }
                            else if (dF1 != 0 && !tblbreakerinst.dFilletTime1_IsNil())
                            {
                                XYZ xp = maxInst;

                                List<XYZ> pts = CheckFilletPoints(new XYZ(dF1, tblbreakerinst.dFilletTime1, 0), ref dMaxCurrent);
                                maxInst = pts.Last();
                                if (xp.DistanceTo(maxInst) > doc.Application.ShortCurveTolerance)
                                {
                                    curveList.Add(Line.CreateBound(xp, maxInst));
                                }
                                else
                                {
                                    maxInst = xp;
                                }
                            }
                        }
                        else
                        {
                            maxInst = GetPoint(dMaxCurv, tblbreakerinst.dMaxInstTime);
                            curveList.Add(Line.CreateBound(maxllist.First(), maxInst));
                        }
                        XYZ ipt;
                        // ipt is where the line from maxInst toward the end current and end time
                        // crosses the fault current's vertical line. If there is no crossing,
                        // nothing more is drawn for the bottom edge.
                        if (DMUtil.Inters(maxInst, GetPoint(GetCurrent(tblbreakerinst.dEndCurrent, iBreakerAmps, dVolts), tblbreakerinst.dEndTime), GetPoint(dFault, 10), GetPoint(dFault, dMaxTime), out ipt))
                        {
                            // If that crossing falls below the dMinTime level, the line is cut at
                            // dMinTime instead. The crossing's current, recovered with
                            // GetOriginalPoint, becomes both dMaxCurrent and the working fault
                            // current, so the vertical leg below uses it.
                            if (ipt.Y < GetPoint(100, dMinTime).Y)
                            {
                                XYZ pt;
                                if (DMUtil.Inters(ipt, maxInst, GetPoint(10, dMinTime), GetPoint(dMaxTime, dMinTime), out pt))
                                {
                                    if (!DMUtil.Eq(maxInst, pt))
                                    {
                                        curveList.Add(Line.CreateBound(maxInst, pt));
                                        maxInst = pt;
                                        dMaxCurrent = GetOriginalPoint(pt).X;
                                        dFault = dMaxCurrent;
                                        ipt = new XYZ(pt.X, GetPoint(2, dMinTime).Y, 0);
                                    }
                                    else
                                    {
                                        ipt = maxInst;
                                        dMaxCurrent = GetOriginalPoint(ipt).X;
                                        dFault = dMaxCurrent;
                                    }
                                }
                            }

                            if (!DMUtil.Eq(maxInst, ipt))
                            {
                                curveList.Add(Line.CreateBound(maxInst, ipt));
                            }
                            else
                            {
                                ipt = maxInst;
                            }

                            // leg is the fault current at dMinTime. A vertical drop from ipt to
                            // leg and a bottom edge to max close the band, unless ipt is already
                            // within ShortCurveTolerance of that height, in which case ipt is
                            // joined to max.
                            XYZ leg = GetPoint(dFault, dMinTime);
                            if (Math.Abs(ipt.Y - leg.Y) > doc.Application.ShortCurveTolerance)
                            {
                                curveList.Add(Line.CreateBound(ipt, leg));
                                curveList.Add(Line.CreateBound(max, leg));
                            }
                            else
                            {
                                curveList.Add(Line.CreateBound(ipt, max));
                            }
                        }
                    }
                }
                #endregion // Fillets

                //Order the lines - all lines should now touch each other
                List<CurveLoop> curveloops = new List<CurveLoop>();
                // A filled region is attempted only if SortCurvesContiguous succeeds. An
                // ArgumentException from building the loop or region is caught, so an unclosed
                // outline still gets its detail lines below.
                if (DMUtil.SortCurvesContiguous(curveList, doc, view))
                {
                    try
                    {
                        CurveLoop toFill = CurveLoop.Create(curveList);
                        curveloops.Add(toFill);

                        // The fill type is chosen from iCount. A null id skips the region but not
                        // the lines.
                        ElementId fregionid = GetFilledRegionId(iCount, doc);
                        if (fregionid != null)
                        {
                            FilledRegion freg = FilledRegion.Create(doc, fregionid, view.Id, curveloops);
                            DMUtil.MarkEditable(freg);
                            elementList.Add(freg);
                            SetCurveinfo(freg, iCurveNum);
                        }
                    }
                    catch (Autodesk.Revit.Exceptions.ArgumentException)
                    {
                    }
                }

                // Detail lines are created for every curve whether or not the fill succeeded. Each
                // is marked editable, collected in elementList and tagged with the curve number.
                CurveArray curveArray = new CurveArray();
                foreach (Curve crv in curveList)
                {
                    curveArray.Append(crv);
                }
                if (!curveArray.IsEmpty)
                {
                    DetailCurveArray curves = doc.Create.NewDetailCurveArray(view, curveArray);
                    foreach (DetailCurve curve in curves)
                    {
                        DMUtil.MarkEditable(curve);
                        elementList.Add(curve);
                        SetCurveinfo(curve, iCurveNum);
                    }
                }
            }
            else // b Fuse
            {
                // A fuse draws only its max curve as an open polyline, with no fill and no
                // instantaneous section.
                bFuse = true;
                double endMaxTime = tblbreakerthermalcurve.maxList.First().Key;
                dMinCurrent = GetCurrent(tblbreakerthermalcurve.maxList.First().Value, iBreakerAmps, dVolts);
                List<XYZ> llist = new List<XYZ>();

                dMinCurrent = GetCurrent(tblbreakerthermalcurve.maxList.First().Value, iBreakerAmps, dVolts);
                // The fuse's current range runs from the first to the last stored max-curve point.
                dMaxCurrent = GetCurrent(tblbreakerthermalcurve.maxList.Last().Value, iBreakerAmps, dVolts);
                bool got = false;
                // Points above dMinTime are prepended. The first point at or below dMinTime is
                // replaced by the crossing of its segment with the dMinTime line, and got makes
                // all later points be ignored.
                foreach (KeyValuePair<double, double> pair in tblbreakerthermalcurve.maxList)
                {
                    if (pair.Key > dMinTime)
                    {
                        llist.Insert(0, GetPoint(GetCurrent(pair.Value, iBreakerAmps, dVolts), pair.Key));
                    }
                    else
                    {
                        if (!got)
                        {
                            XYZ pt;
                            if (DMUtil.Inters(llist.First(), GetPoint(GetCurrent(pair.Value, iBreakerAmps, dVolts), pair.Key), GetPoint(10, dMinTime), GetPoint(dMaxTime, dMinTime), out pt))
                            {
                                llist.Insert(0, pt);
                            }
                            got = true;
                        }
                    }
                }
                // Within the fuse's range, the curve is cut at the fault current. After reversing,
                // points are kept while the next point is still left of the fault's X. At the
                // crossing segment, its start point and the intersection are kept. Prepending
                // restores the order; e.g. X values 1, 3, 5 with the fault at 4 give [cut at 4, 3,
                // 1].
                if (dFault > dMinCurrent && dFault < dMaxCurrent)
                {
                    dMaxCurrent = dFault;
                    XYZ max = GetPoint(dFault, 10);
                    List<XYZ> points = new List<XYZ>();
                    llist.Reverse();
                    for (int ix = 0; ix < llist.Count - 1; ix++)
                    {
                        if (llist[ix + 1].X < max.X)
                        {
                            points.Insert(0, llist[ix]);
                        }
                        else if (max.X >= llist[ix].X)
                        {
                            points.Insert(0, llist[ix]);
                            XYZ pt;
                            if (DMUtil.Inters(llist[ix], llist[ix + 1], max, GetPoint(dFault, dMaxTime), out pt) && !DMUtil.Eq(llist[ix], pt))
                            {
                                points.Insert(0, pt);
                            }
                        }
                    }
                    llist = points;
                }

                // At least two points are needed to form any line.
                if (llist.Count > 1)
                {
                    AddLines(llist, ref curveList);

                    CurveArray curveArray = new CurveArray();
                    foreach (Curve crv in curveList)
                    {
                        curveArray.Append(crv);
                    }
                    if (!curveArray.IsEmpty)
                    {
                        DetailCurveArray curves = doc.Create.NewDetailCurveArray(view, curveArray);
                        foreach (DetailCurve curve in curves)
                        {
                            DMUtil.MarkEditable(curve);
                            elementList.Add(curve);
                            SetCurveinfo(curve, iCurveNum);
                        }
                    }
                }
            }

            // Success is reported even if no fill or line could be created.
            return true;
        }
    }
}
