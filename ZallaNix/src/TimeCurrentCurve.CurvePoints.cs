/*
 * Builds the minimum and maximum band curves of a breaker time-current plot as lists of Revit XYZ
 * points, with current as X and time as Y as the GetPoint(current, time) calls show.
 * GetInstCurrent and UpdateMinMaxInst work out instantaneous current bounds from trip and
 * instantaneous table rows. AdjustableBreakerCurve reads a thermal curve from dbBreakers and
 * splices it into the caller's min and max point lists. It does this by trimming the curve against
 * a left current, a top time, a right current and a bottom time, in that order. The cut helpers
 * use up their list from the front and rebuild it, and some reverse it, so each one relies on the
 * order the one before it left. CheckFilletPoints clips fillets at the class field dMinTime, and
 * CheckLine and RemoveDuplicates tidy point lists.
 */
using Autodesk.Revit.DB;

using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix
{
    public partial class TimeCurrentCurve: IDisposable
	{
		/// <summary>
		/// Returns the instantaneous current band in dCurrentMin and dCurrentMax, chosen by
		/// infoBreakerTrip.iInstType; any other type leaves both at 0.0.
		/// </summary>
		private void GetInstCurrent(tblBreakerTrip infoBreakerTrip, tblBreakerInst infoBreakerInst, double dBreakerInst, int iBreakerAmps, double voltageMultiplier, out double dCurrentMin, out double dCurrentMax)
		{
			dCurrentMin = 0.0;
			dCurrentMax = 0.0;
			if (infoBreakerTrip.iInstType == (int)BreakerInstType.eType1Time)
			{
				dCurrentMin = GetCurrent(infoBreakerInst.dMinInstCurrent, iBreakerAmps, voltageMultiplier);
				dCurrentMax = GetCurrent(infoBreakerInst.dMaxInstCurrent, iBreakerAmps, voltageMultiplier);
			}
			else if (infoBreakerTrip.iInstType == (int)BreakerInstType.eType4Adjustable)
			{
				// Unlike type 1, this scales the table values by the trip's iMaxAmps rather than
				// by iBreakerAmps.
				dCurrentMin = GetCurrent(infoBreakerInst.dMinInstCurrent, infoBreakerTrip.iMaxAmps, voltageMultiplier);
				dCurrentMax = GetCurrent(infoBreakerInst.dMaxInstCurrent, infoBreakerTrip.iMaxAmps, voltageMultiplier);
			}
			else if (infoBreakerTrip.iInstType == (int)BreakerInstType.eType2Short)
			{
				// The band is centred on dBreakerInst and is dInstWidth wide in total, for example
				// 1000 with width 0.2 and multiplier 1 gives 900 to 1100; Math.Abs makes a
				// negative setting come out positive.
				dCurrentMin = Math.Abs(dBreakerInst * (1.0 - infoBreakerTrip.dInstWidth * 0.5) * voltageMultiplier);
				dCurrentMax = Math.Abs(dBreakerInst * (1.0 + infoBreakerTrip.dInstWidth * 0.5) * voltageMultiplier);
			}
			else if (infoBreakerTrip.iInstType == (int)BreakerInstType.eType3Ground)
			{
				// Same centred band as type 2, but the setting is a multiple of iMaxAmps, so 10 ×
				// 100 A with width 0.2 gives 900 to 1100.
				dCurrentMin = dBreakerInst * infoBreakerTrip.iMaxAmps * (1.0 - infoBreakerTrip.dInstWidth * 0.5) * voltageMultiplier;
				dCurrentMax = dBreakerInst * infoBreakerTrip.iMaxAmps * (1.0 + infoBreakerTrip.dInstWidth * 0.5) * voltageMultiplier;
			}
		}

		/// <summary>
		/// Variant without end times; passing 0 for both makes the end points sit at time 1.0.
		/// </summary>
		public void AdjustableBreakerCurve(
			int ixBreakerThermalCurve, int iAmps, ref List<XYZ> pMinList, ref List<XYZ> pMaxList,
			double dCurrentEndMin, double dCurrentEndMax,  double voltageMultiplier, Document doc)
		{
			AdjustableBreakerCurve(ixBreakerThermalCurve, iAmps, ref pMinList, ref pMaxList, dCurrentEndMin, dCurrentEndMax, 0, 0, voltageMultiplier, doc);
		}
		public void AdjustableBreakerCurve(
			int ixBreakerThermalCurve, int iAmps, ref List<XYZ> pMinList, ref List<XYZ> pMaxList,
			double dCurrentEndMin, double dCurrentEndMax, double dTimeEndMin, double dTimeEndMax, double voltageMultiplier, Document doc)
		{
			tblBreakerThermalCurve tblBreakerThermalCurve = new tblBreakerThermalCurve(dbBreakers);

			// An unknown curve index leaves pMinList and pMaxList untouched.
			if (!tblBreakerThermalCurve.Seek(ixBreakerThermalCurve)) return;

			// Each table pair becomes a point whose X is pair.Value scaled through GetCurrent by
			// the amps and voltage multiplier, and whose Y is pair.Key.
			List<XYZ> minCurveList = tblBreakerThermalCurve.minList.Select(pair => GetPoint(GetCurrent(pair.Value, iAmps, voltageMultiplier), pair.Key)).ToList();
			List<XYZ> maxCurveList = tblBreakerThermalCurve.maxList.Select(pair => GetPoint(GetCurrent(pair.Value, iAmps, voltageMultiplier), pair.Key)).ToList();

			AdjustableBreakerCurve(minCurveList, maxCurveList, iAmps, ref pMinList, ref pMaxList, dCurrentEndMin, dCurrentEndMax, dTimeEndMin, dTimeEndMax, voltageMultiplier, doc);
		}

		/// <summary>
		/// Replaces pMinList and pMaxList with the trimmed curve followed by the old list when the
		/// end current lies at or right of the list's first point; otherwise it only trims the old
		/// list at the end point. Both lists must be non-empty.
		/// </summary>
		public void AdjustableBreakerCurve(List<XYZ> curveMinList, List<XYZ> curveMaxList, int iAmps, ref List<XYZ> pMinList, ref List<XYZ> pMaxList,
				double dCurrentEndMin, double dCurrentEndMax, double dTimeEndMin, double dTimeEndMax, double voltageMultiplier, Document doc)
		{
			// Taken before either list is replaced, so the max curve below is cut against the
			// original first point of pMinList.
			XYZ topMin = pMinList.First();
			XYZ topMax = pMaxList.First();

			XYZ pEndMin;
			// A zero end time means none was given, and time 1.0 is used for the end point.
			if (dTimeEndMin == 0.0)
				pEndMin = GetPoint(dCurrentEndMin, 1.0);
			else
				pEndMin = GetPoint(dCurrentEndMin, dTimeEndMin);
			if (pEndMin.X >= pMinList.First().X)
			{
				AddMinAndMaxPoints(ref curveMinList, pMinList.First(), pEndMin);
				CutLeftCurrent(ref curveMinList, pMinList.First());
				// The min curve is cut at both first points in turn, so it cannot rise above
				// either of them.
				CutTopTime(ref curveMinList, topMax, pMinList);
				CutTopTime(ref curveMinList, topMin, pMinList);
				CutRightCurrent(ref curveMinList, pEndMin);
				if (dTimeEndMin != 0.0)
				{
					CutBottomTime(ref curveMinList, pEndMin);
					// When nothing of the curve is left above the end time, a single point at that
					// time is used if it lies below the list's first point; otherwise the old list
					// itself is cut at the end time.
					if (curveMinList.Count == 0)
					{
						if (pEndMin.Y < pMinList[0].Y)
							curveMinList.Add(new XYZ(pMinList[0].X, pEndMin.Y, 0.0));
						else
							CutBottomTime(ref pMinList, pEndMin);
					}
				}

				// The trimmed curve now ends at the top cut, and the old list continues from
				// there.
				curveMinList.AddRange(pMinList);
				pMinList = new List<XYZ>(curveMinList);
			}
			else
			{
				// The end current lies left of where the list starts, so no thermal segment is
				// added and the existing list is only clipped to the end point.
				CutRightCurrent(ref pMinList, pEndMin);
				CutBottomTime(ref pMinList, pEndMin);
			}

			XYZ pEndMax;
			if (dTimeEndMax == 0.0)
				pEndMax = GetPoint(dCurrentEndMax, 1.0);
			else
				pEndMax = GetPoint(dCurrentEndMax, dTimeEndMax);
			if (pEndMax.X >= pMaxList.First().X)
			{
				AddMinAndMaxPoints(ref curveMaxList, pMaxList.First(), pEndMax);
				CutLeftCurrent(ref curveMaxList, pMaxList.First());
				CutTopTime(ref curveMaxList, topMin, pMaxList);
				CutRightCurrent(ref curveMaxList, pEndMax);
				if (dTimeEndMax != 0.0)
				{
					CutBottomTime(ref curveMaxList, pEndMax);
					if (curveMaxList.Count == 0)
					{
						if (pEndMax.Y < pMaxList[0].Y)
							curveMaxList.Add(new XYZ(pMaxList[0].X, pEndMax.Y, 0.0));
						else
							CutBottomTime(ref pMaxList, pEndMax);
					}
				}

				curveMaxList.AddRange(pMaxList);
				pMaxList = new List<XYZ>(curveMaxList);
			}
			else
			{
				CutRightCurrent(ref pMaxList, pEndMax);
				CutBottomTime(ref pMaxList, pEndMax);
			}
		}

		/// <summary>
		/// Extends the curve so that it reaches past both end currents. A point is added before the
		/// first point, from DMUtil.Inters with a vertical 10 left of pStart, and after the last
		/// point, from a vertical 10 right of pEnd. The last point is replaced by a crossing with a
		/// horizontal 10 below pEnd when it lies above pEnd's time.
		/// </summary>
		private static void AddMinAndMaxPoints(ref List<XYZ> curveList, XYZ pStart, XYZ pEnd)
		{
			XYZ intersection;
			if (curveList.First().X > pStart.X && curveList.Count > 1 &&
				DMUtil.Inters(curveList[0], curveList[1], new XYZ(pStart.X - 10.0, 10.0, 0.0), new XYZ(pStart.X - 10.0, 10000.0, 0.0), out intersection))
			{
				curveList.Insert(0, intersection);
			}

			if (curveList.Last().X < pEnd.X && curveList.Count > 1 &&
				DMUtil.Inters(curveList[curveList.Count - 1], curveList[curveList.Count - 2], new XYZ(pEnd.X + 10.0, pEnd.Y, 0.0), new XYZ(pEnd.X + 10.0, pEnd.Y + 10000.0, 0.0), out intersection))
			{
				curveList.Add(intersection);
			}

			// The reversal lets the last point be handled at index 0, and the second Reverse
			// restores the order.
			curveList.Reverse();
			if (curveList.First().Y > pEnd.Y && curveList.Count > 1 &&
				DMUtil.Inters(curveList[0], curveList[1], new XYZ(pEnd.X, pEnd.Y - 10.0, 0.0), new XYZ(pEnd.X + 10000.0, pEnd.Y - 10.0, 0.0), out intersection))
			{
				curveList.RemoveAt(0);
				curveList.Insert(0, intersection);
			}
			curveList.Reverse();
		}

		/// <summary>
		/// Walks from the first point and drops points until a segment crosses pLeft's X. That
		/// segment is replaced by its crossing with a vertical through pLeft, followed by the rest
		/// of the points. If no segment crosses, the list ends empty.
		/// </summary>
		private static void CutLeftCurrent(ref List<XYZ> curveList, XYZ pLeft)
		{
			XYZ previous = curveList.First();
			curveList.RemoveAt(0);
			while (curveList.Count > 0)
			{
				XYZ current = curveList.First();
				curveList.RemoveAt(0);
				if (previous.X < pLeft.X && current.X > pLeft.X)
				{
					XYZ intersection;
					if (DMUtil.Inters(previous, current, pLeft, new XYZ(pLeft.X, pLeft.Y + 10000.0, 0.0), out intersection))
					{
						if (curveList.Count > 0)
						{
							curveList.Insert(0, current);
							curveList.Insert(0, intersection);
						}
						else
						{
							curveList.Add(intersection);
							curveList.Add(current);
						}
					}
					else
						curveList.Insert(0, current);
					// The kept part is reversed, so the list now ends with the crossing point and
					// later cuts see it in that order.
					curveList.Reverse();
					break;
				}
				previous = current;
			}
		}

		/// <summary>
		/// Expects points in falling X. It drops points until a segment passes pEnd's X, then
		/// starts the list at the crossing with a vertical through pEnd.
		/// </summary>
		private static void CutRightCurrent(ref List<XYZ> curveList, XYZ pEnd)
		{
			List<XYZ> previousList = new List<XYZ>(curveList);
			if (curveList.Count > 0)
			{
				XYZ previous = curveList.First();
				curveList.RemoveAt(0);
				while (curveList.Count > 0)
				{
					XYZ current = curveList.First();
					curveList.RemoveAt(0);
					if (previous.X > pEnd.X && current.X < pEnd.X)
					{
						if (DMUtil.Inters(previous, current, pEnd, new XYZ(pEnd.X, pEnd.Y + 10000.0, 0.0), out XYZ intersection))
						{
							curveList.Insert(0, current);
							curveList.Insert(0, intersection);
						}
						else
							curveList.Insert(0, current);
						return;
					}
					previous = current;
				}
			}

			// No crossing was found, so the list becomes pEnd plus a point at pEnd's time under
			// the old first point, or pEnd alone if the list was empty.
			curveList.Clear();
			curveList.Add(pEnd);
			if (previousList.Count > 0)
				curveList.Add(new XYZ(previousList.First().X, pEnd.Y, 0.0));
		}

		/// <summary>
		/// Runs only when the list's last point is above pTop's time, and the list must be
		/// non-empty.
		/// </summary>
		private static void CutTopTime(ref List<XYZ> curveList, XYZ pTop, List<XYZ> pList)
		{
			if (curveList.Last().Y > pTop.Y)
			{
				// The top time is moved onto the line of pList's first two points, so the cut
				// meets that line at the same height.
				if (pList.Count >= 2 && DMUtil.Inters(pList[0], pList[1], pTop, new XYZ(pTop.X + 10000.0, pTop.Y, 0.0), out XYZ pTop2))
					pTop = pTop2;
				curveList.Reverse();
				XYZ previous = curveList.First();
				curveList.RemoveAt(0);
				while (curveList.Count > 0)
				{
					XYZ current = curveList.First();
					curveList.RemoveAt(0);
					if (previous.Y > pTop.Y && current.Y < pTop.Y)
					{
						if (DMUtil.Inters(previous, current, pTop, new XYZ(pTop.X + 10000.0, pTop.Y, 0.0), out XYZ intersection))
						{
							curveList.Insert(0, current);
							curveList.Insert(0, intersection);
						}
						else
							curveList.Insert(0, current);
						// After the walk the list runs pTop, crossing, then the lower points, and
						// it is reversed back so pTop is last; if no segment crosses, the list
						// ends empty.
						curveList.Insert(0, pTop);
						curveList.Reverse();
						break;
					}
					previous = current;
				}
			}
		}

		/// <summary>
		/// Works from the first point when it is below pEnd's time. Points below are dropped and
		/// replaced by pEnd and the crossing with a horizontal through pEnd. If no segment rises
		/// past that time, the list ends empty.
		/// </summary>
		private static void CutBottomTime(ref List<XYZ> curveList, XYZ pEnd)
		{
			if (curveList.First().Y < pEnd.Y)
			{
				XYZ previous = curveList.First();
				curveList.RemoveAt(0);
				while (curveList.Count > 0)
				{
					XYZ current = curveList.First();
					curveList.RemoveAt(0);
					if (previous.Y < pEnd.Y && current.Y > pEnd.Y)
					{
						if (DMUtil.Inters(previous, current, pEnd, new XYZ(pEnd.X + 10000.0, pEnd.Y, 0.0), out XYZ intersection))
						{
							curveList.Insert(0, current);
							curveList.Insert(0, intersection);
						}
						else
							curveList.Insert(0, current);
						curveList.Insert(0, pEnd);
						break;
					}
					previous = current;
				}
			}
		}

		/// <summary>
		/// Only for short-time and ground types; rewrites the row's min and max instantaneous
		/// currents as negated absolute amps.
		/// </summary>
		public void UpdateMinMaxInst(ref tblBreakerInst infoBreakerInst, int iBreakerAmps, double dBreakerInst, tblBreakerTrip infoBreakerTrip)
		{
			if (infoBreakerTrip.iInstType == (int)BreakerInstType.eType2Short || infoBreakerTrip.iInstType == (int)BreakerInstType.eType3Ground)
			{
				if (infoBreakerTrip.iInstType == (int)BreakerInstType.eType3Ground) iBreakerAmps = infoBreakerTrip.iMaxAmps;
				// A negative setting flips the sign of the amps, so for example -10 with width 0.2
				// gives a band of 9 to 11 times -1, which is 900 to 1100 with 100 A.
				if (dBreakerInst < 0) iBreakerAmps = -1;
				double dCurrentMin = dBreakerInst * (1.0 - infoBreakerTrip.dInstWidth * 0.5) * iBreakerAmps;
				double dCurrentMax = dBreakerInst * (1.0 + infoBreakerTrip.dInstWidth * 0.5) * iBreakerAmps;
				// The scale factor is taken from the old dMaxInstCurrent, so it must be computed
				// before that field is overwritten below; it then moves every set fillet current
				// by the same ratio.
				double dKF = dCurrentMax / GetCurrent(infoBreakerInst.dMaxInstCurrent, iBreakerAmps, 1.0);
				infoBreakerInst.dMinInstCurrent = -dCurrentMin;
				infoBreakerInst.dMaxInstCurrent = -dCurrentMax;
				if (!infoBreakerInst.dFilletCurrent1_IsNil()) infoBreakerInst.dFilletCurrent1 = infoBreakerInst.dFilletCurrent1 * dKF;
				if (!infoBreakerInst.dFilletCurrent2_IsNil()) infoBreakerInst.dFilletCurrent2 = infoBreakerInst.dFilletCurrent2 * dKF;
				if (!infoBreakerInst.dFilletCurrent3_IsNil()) infoBreakerInst.dFilletCurrent3 = infoBreakerInst.dFilletCurrent3 * dKF;
				if (!infoBreakerInst.dFilletCurrent4_IsNil()) infoBreakerInst.dFilletCurrent4 = infoBreakerInst.dFilletCurrent4 * dKF;
			}
		}

		/// <summary>
		/// These overloads wrap one to five fillet points into a new list for the list version.
		/// </summary>
		private static List<XYZ> CheckFilletPoints(XYZ p1, ref double dMaxCurrent)
		{
			List<XYZ> pList = new List<XYZ>();
			pList.Add(p1);
			return CheckFilletPoints(pList, ref dMaxCurrent);
		}

		private static List<XYZ> CheckFilletPoints(XYZ p1, XYZ p2, ref double dMaxCurrent)
		{
			List<XYZ> pList = new List<XYZ>();
			pList.Add(p1);
			pList.Add(p2);
			return CheckFilletPoints(pList, ref dMaxCurrent);
		}

		private static List<XYZ> CheckFilletPoints(XYZ p1, XYZ p2, XYZ p3, ref double dMaxCurrent)
		{
			List<XYZ> pList = new List<XYZ>();
			pList.Add(p1);
			pList.Add(p2);
			pList.Add(p3);
			return CheckFilletPoints(pList, ref dMaxCurrent);
		}

		private static List<XYZ> CheckFilletPoints(XYZ p1, XYZ p2, XYZ p3, XYZ p4, ref double dMaxCurrent)
		{
			List<XYZ> pList = new List<XYZ>();
			pList.Add(p1);
			pList.Add(p2);
			pList.Add(p3);
			pList.Add(p4);
			return CheckFilletPoints(pList, ref dMaxCurrent);
		}

		private static List<XYZ> CheckFilletPoints(XYZ p1, XYZ p2, XYZ p3, XYZ p4, XYZ p5, ref double dMaxCurrent)
		{
			List<XYZ> pList = new List<XYZ>();
			pList.Add(p1);
			pList.Add(p2);
			pList.Add(p3);
			pList.Add(p4);
			pList.Add(p5);
			return CheckFilletPoints(pList, ref dMaxCurrent);
		}

		/// <summary>
		/// Clips a fillet at dMinTime and sets dMaxCurrent to the X where it was clipped;
		/// dMaxCurrent keeps its value when no point lies below dMinTime.
		/// </summary>
		private static List<XYZ> CheckFilletPoints(List<XYZ> pFilletList, ref double dMaxCurrent)
		{
			List<XYZ> pList = null;
			if (pFilletList.Count == 0) pList = pFilletList;
			if (pFilletList.Count == 1)
			{
				// A single point below the minimum time is lifted to that time at the same
				// current.
				if (pFilletList.ElementAt(0).Y < dMinTime)
				{
					pFilletList.Add(new XYZ(pFilletList[0].X, dMinTime, 0.0));
					pFilletList.RemoveAt(0);
					dMaxCurrent = pFilletList.ElementAt(0).X;
				}
				pList = pFilletList;
			}
			else if (pFilletList.ElementAt(0).Y < dMinTime) //check first point (pFilletList[0])
			{
				// When the first point is already below the minimum time, the whole fillet
				// collapses to that point lifted to dMinTime.
				XYZ pIntersect = new XYZ(pFilletList.ElementAt(0).X, dMinTime, 0.0);
				dMaxCurrent = pIntersect.X;
				pFilletList.Clear();
				pFilletList.Add(pIntersect);
				pList = pFilletList;
			}
			else //check all other points
			{
				// Walks the segments and keeps each start point until one ends below dMinTime. The
				// crossing found by DMUtil.Inters with a horizontal at dMinTime ends the fillet.
				// If no crossing is reported, that low point is skipped and the walk goes on from
				// the same start.
				XYZ pPrevious = pFilletList.ElementAt(0);
				pFilletList.RemoveAt(0);
				pList = new List<XYZ>();
				XYZ pLast = null;
				while (pFilletList.Count > 0)
				{
					pLast = pFilletList.ElementAt(0);
					pFilletList.RemoveAt(0);
					if (pLast.Y < dMinTime)
					{
						XYZ pIntersect;
						if (DMUtil.Inters(pPrevious, pLast, new XYZ(10.0, dMinTime, 0.0), new XYZ(dMaxTime, dMinTime, 0.0), out pIntersect))
						{
							if (!DMUtil.Eq(GetPoint(pPrevious.X, pPrevious.Y), GetPoint(pIntersect.X, pIntersect.Y)))
								pList.Add(pPrevious);
							pList.Add(pIntersect);
							dMaxCurrent = pIntersect.X;
							pFilletList.Clear();
							pLast = null;
						}
					}
					else
					{
						pList.Add(pPrevious);
						pPrevious = pLast;
					}
				}
				// The last kept point is added here, because the loop adds only segment start
				// points; pLast is null after a clip.
				if (pLast != null)
					pList.Add(pLast);
			}
			// Every returned point is rebuilt through GetPoint.
			return pList == null ? new List<XYZ>() : pList.Select(p => GetPoint(p.X, p.Y)).ToList();
		}

		/// <summary>
		/// Removes points where the path steps back in X by more than 0.0001, and repeats whole
		/// passes until a pass changes nothing. The input list is emptied.
		/// </summary>
		private static List<XYZ> CheckLine(List<XYZ> pList)
		{
			bool pointIsCheck = false;
			List<XYZ> listPoint = new List<XYZ>();
			while (!(pList.Count < 3))
			{
				if (pList.ElementAt(2).X < pList.ElementAt(1).X - 0.0001)
				{
					// When exactly one of the two segments around the step is vertical and
					// DMUtil.Inters reports a crossing, the first point and the crossing are kept
					// and the middle two points are dropped.
					if (pList.Count >= 4 &&
						DMUtil.EqualX(pList.ElementAt(0), pList.ElementAt(1)) ^ DMUtil.EqualX(pList.ElementAt(2), pList.ElementAt(3)) &&
						DMUtil.Inters(pList.ElementAt(0), pList.ElementAt(1), pList.ElementAt(2), pList.ElementAt(3), out XYZ intersection))
					{
						listPoint.Insert(0, pList.ElementAt(0));
						if (!DMUtil.Eq(pList.ElementAt(0), intersection))
							listPoint.Insert(0, intersection);
						pList.RemoveAt(0);
						pList.RemoveAt(0);
						pList.RemoveAt(0);
					}
					else
					{
						// Otherwise only the point before the step back is dropped, so X values 1,
						// 5, 4, 6 become 1, 4, 6.
						listPoint.Insert(0, pList.ElementAt(0));
						pList.RemoveAt(0);
						pList.RemoveAt(0);
					}
					pointIsCheck = true;
				}
				else
				{
					listPoint.Insert(0, pList.ElementAt(0));
					pList.RemoveAt(0);
				}
			}
			while (pList.Count > 0)
			{
				listPoint.Insert(0, pList.First());
				pList.RemoveAt(0);
			}
			listPoint.Reverse();
			// Points are gathered in reverse and turned back above, so a pass keeps the input
			// order.
			if (pointIsCheck) return CheckLine(listPoint);
			return listPoint;
		}

		/// <summary>
		/// Merges neighbouring points that DMUtil.Eq treats as equal, working in place on the given
		/// list.
		/// </summary>
		private static List<XYZ> RemoveDuplicates(List<XYZ> pList, double dTolerance)
		{
			for (int i = 0; i < pList.Count - 1; i++)
			{
				if (DMUtil.Eq(pList[i], pList[i + 1]))
				{
					pList.RemoveAt(i + 1);
					// Stepping back rechecks the same point against its new neighbour, so a run
					// such as A, A, A, B becomes A, B.
					i--;
				}
			}
			return pList;
		}
	}
}
