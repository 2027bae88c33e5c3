/*
 * Routes a feeder line between two points as a list of axis-aligned corner points, steering around
 * rectangular extents found among the given bounding boxes and keeping dFeederOffset of clearance
 * from them. FindClearPath first sorts the request by shape. Points on one vertical or horizontal
 * line get a rectangular detour around the extent reported by FindDevicesInTheWay. Offset points
 * are joined by a Z or an L whose orientation follows the startVertical and endVertical flags.
 * Each shape splits into shorter legs routed by recursive calls with depth raised by one, the
 * lists are concatenated, and where two detours are possible PathLength keeps the shorter; newP2
 * lets an aligned leg stop short so its caller routes the rest from there.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        //recursive function to find nice routes around obstacles
        //the line after this function must run on a path that has no obstacles
        public static List<XYZ> FindClearPath(XYZ p1, XYZ p2, List<BoundingBoxXYZ> boxes, double dFeederOffset, Boolean startVertical, OneLineDiagram.EndSecondaryDirection startDirection,
            Boolean endVertical, OneLineDiagram.EndSecondaryDirection endDirection, Boolean bForceEnd, out XYZ newP2, int depth)
        {
            //ok for now, we'll assume that it always get there eventually.

            //i.e. we never detect that the devices are too close together, and can't properly detect the downstream device
            //being 'under' p2 

            //just always try to get to p2_2 and try one level down below p2
            List<XYZ> path = new List<XYZ>();

            // The start point heads the list built in this call. Branches further down may drop
            // it, when the start already sits on a clearance stop, or replace the whole list with
            // one that begins at a shifted start.
            path.Add(p1);

            // Callers read newP2 to learn where the returned path really ends. It stays p2 unless
            // an aligned (same X or same Y) call with bForceEnd false stops beside an obstacle or
            // at a substitute end; the offset Z and L branches never assign it.
            newP2 = p2;//easy case, we get there and end. if we don't get there bForceEnd will be false and we should continue to the end

            // Coincident points give the one-point path [p1]. The self-to-self calls in the L
            // branches below rely on this to return just their corner point.
            if (DMUtil.Eq(p1, p2))
            {
                //do nothing, we're there
            }
            else if (depth >= 10)
            {
                //assume we got to the downstream device
                path.Add(p2);
            }
            else if (DMUtil.EqualX(p1, p2))
            {
                //two points have a similar x. therfore we should try going vertical
                bool bStartIsLess = p1.Y < p2.Y;

                // Vertical leg: FindDevicesInTheWay collects what lies on the segment p1 to p2,
                // and GetOverlap(false, false) yields the extent to route around, or null when the
                // segment is clear.
                DevicesInWay intersectedDevices = FindDevicesInTheWay(boxes, p1, p2);
                // With nothing in the way the result is the single segment [p1, p2].
                if (intersectedDevices.GetOverlap(false, false) == null)
                {
                    //nothing in the way, we're done
                    path.Add(p2);
                }
                else
                {
                    // dJump is the X of the side run, placed dFeederOffset outside whichever
                    // vertical face of the extent is nearer to p1.X. Example: extent X from -2 to
                    // 8, p1.X = 0, offset 2: 0 - (-2) = 2 is less than 8 - 0 = 8, so dJump = -2 -
                    // 2 = -4. A tie falls to the Max.X side.
                    double dJump;
                    if (p1.X - intersectedDevices.GetOverlap(false, false).Min.X < intersectedDevices.GetOverlap(false, false).Max.X - p1.X)
                    {
                        dJump = intersectedDevices.GetOverlap(false, false).Min.X - dFeederOffset;
                    }
                    else
                    {
                        dJump = intersectedDevices.GetOverlap(false, false).Max.X + dFeederOffset;
                    }

                    // p1_2 and p2_2 are the stops on the original line just before and just past
                    // the extent, each dFeederOffset clear of it, chosen by travel direction.
                    // Example: p1 = (0,0), p2 = (0,100), extent Y from 40 to 60, offset 2:
                    // travelling toward larger Y gives p1_2 = (0,38) and p2_2 = (0,62).
                    XYZ p1_2;
                    XYZ p2_2;
                    if (bStartIsLess)
                    {
                        p1_2 = new XYZ(p1.X, intersectedDevices.GetOverlap(false, false).Min.Y - dFeederOffset, 0);
                        p2_2 = new XYZ(p2.X, intersectedDevices.GetOverlap(false, false).Max.Y + dFeederOffset, 0);
                    }
                    else
                    {
                        // Travelling toward smaller Y the extent is met at its Max.Y face first,
                        // so the two stops swap faces.
                        p1_2 = new XYZ(p1.X, intersectedDevices.GetOverlap(false, false).Max.Y + dFeederOffset, 0);
                        p2_2 = new XYZ(p2.X, intersectedDevices.GetOverlap(false, false).Min.Y - dFeederOffset, 0);
                    }


                    //arrows out of the sides of the breakers need to have valid exit paths
                    if ((bStartIsLess && p1_2.Y - dFeederOffset < p1.Y) || (!bStartIsLess && p1_2.Y + dFeederOffset > p1.Y))
                    {
                        //if our point is under the target block, extend orthogonally in the direction it was trying to exit
                        //and try again

                        if (startDirection == OneLineDiagram.EndSecondaryDirection.Right)
                        {
                            // This block runs when the start lies less than two offsets short of
                            // the extent, or past its near face, leaving no room for a stop before
                            // the jog. Example: extent Min.Y = 3, offset 2, p1.Y = 0: p1_2.Y = 1
                            // and 1 - 2 = -1 < 0. With startDirection Right the start moves to
                            // dFeederOffset right of the GetOverlap(false, true) extent at the
                            // same Y and routing restarts from there.
                            p1 = new XYZ(intersectedDevices.GetOverlap(false, true).Max.X + dFeederOffset, p1.Y, 0);
                            // The returned list begins at the shifted start, not the original p1,
                            // and replaces the list built so far; all flags and bForceEnd pass
                            // through unchanged.
                            path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                            return path;
                        }
                        else if (startDirection == OneLineDiagram.EndSecondaryDirection.Left)
                        {
                            // Left mirrors Right: the start moves to dFeederOffset left of the
                            // GetOverlap(false, true) extent before routing restarts.
                            p1 = new XYZ(intersectedDevices.GetOverlap(false, true).Min.X - dFeederOffset, p1.Y, 0);
                            path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                            return path;
                        }
                        else
                        {
                            // With no sideways exit direction there is nothing to shift, so the
                            // leg is drawn straight through as [p1, p2].
                            path.Add(p2);
                            return path;
                        }
                    }

                    //if our exit point in the target block, we need to shift somewhere out, or 
                    //at least to the other side of it
                    if ((bStartIsLess && p2_2.Y + dFeederOffset > p2.Y) || (!bStartIsLess && p2_2.Y - dFeederOffset < p2.Y))
                    {
                        // This block handles an end lying less than two offsets past the extent's
                        // far face, or inside it, so there is no room for the return stop p2_2.
                        // Example: travelling toward larger Y with extent Max.Y = 97, offset 2,
                        // p2.Y = 100: p2_2.Y = 99 and 99 + 2 = 101 > 100.
                        if (endDirection == OneLineDiagram.EndSecondaryDirection.Right)
                        {
                            // For endDirection Right a substitute end is placed dFeederOffset left
                            // of the GetOverlap(false, true) extent, level with p2.
                            XYZ ptNewP2 = new XYZ(intersectedDevices.GetOverlap(false, true).Min.X - dFeederOffset, p2.Y, 0);

                            // The route is recomputed toward the substitute end with the same
                            // flags and a deeper depth, replacing the list built so far.
                            path = FindClearPath(p1, ptNewP2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);

                            // With bForceEnd the path is closed by appending p2 straight from the
                            // substitute end, which shares p2's Y.
                            if (bForceEnd)
                            {
                                path.Add(p2);
                                return path;
                            }

                            // Without bForceEnd the caller is told through newP2 that the path
                            // stops at the substitute end and must route the remainder itself.
                            newP2 = ptNewP2;
                            return path;
                        }
                        else if (endDirection == OneLineDiagram.EndSecondaryDirection.Left)
                        {
                            // Left mirrors Right, placing the substitute end dFeederOffset right
                            // of the GetOverlap(false, true) extent.
                            XYZ ptNewP2 = new XYZ(intersectedDevices.GetOverlap(false, true).Max.X + dFeederOffset, p2.Y, 0);

                            path = FindClearPath(p1, ptNewP2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);

                            if (bForceEnd)
                            {
                                path.Add(p2);
                                return path;
                            }

                            newP2 = ptNewP2;
                            return path;
                        }
                        else
                        {
                            // With no sideways end direction a forced call draws straight to p2;
                            // an unforced call falls through to the ordinary detour below and
                            // reports where it stops through newP2.
                            if (bForceEnd)
                            {
                                path.Add(p2);
                                return path;
                            }
                        }
                    }

                    // p1_3 and p2_3 are the corners of the side run at X = dJump, level with the
                    // two stops. Continuing the example: p1_3 = (-4,38) and p2_3 = (-4,62).
                    XYZ p1_3 = new XYZ(dJump, p1_2.Y, 0);
                    XYZ p2_3 = new XYZ(dJump, p2_2.Y, 0);

                    // When p1 already equals the near stop it is removed, leaving the list empty,
                    // so the path begins at p1_3 from the nested result and no point repeats.
                    if (DMUtil.Eq(p1, p1_2))
                    {
                        //try not to draw lines over themselves
                        //that is path should not have duplicate sequential points if we were started on one of the gaps
                        //there is no gap until there is.. 
                        path.RemoveAt(0);//the path will get added to this point again below
                        p1 = p1_3;
                    }
                    else
                    {
                        // Otherwise the list reads p1 then the near stop; because the nested
                        // result begins at p1_3, the step from p1_2 to p1_3 is a horizontal jog.
                        path.Add(p1_2);
                    }

                    // p1_3 and p2_3 share X, so the nested call takes this vertical branch again
                    // and detours around anything lying on the side run itself. bForceEnd true
                    // asks it to run through to p2_3 instead of stopping short; the vertical flags
                    // matter only if it reaches the offset branches.
                    List<XYZ> lMid = FindClearPath(p1_3, p2_3, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, true, OneLineDiagram.EndSecondaryDirection.None, true, depth + 1);
                    path.AddRange(lMid);

                    // A forced call closes the detour: back across to p2_2, skipped when it
                    // coincides with p2, then on to p2. Full example: (0,0), (0,38), (-4,38),
                    // (-4,62), (0,62), (0,100).
                    if (bForceEnd)
                    {
                        if (!DMUtil.Eq(p2, p2_2))
                        {
                            path.Add(p2_2);
                        }

                        path.Add(p2);
                    }
                    else
                    {
                        // An unforced call ends the path at p2_3 and reports it, leaving the
                        // caller to route from beside the extent to the real end.
                        newP2 = p2_3;
                    }

                    return path;
                }
            }
            else if (DMUtil.EqualY(p1, p2))
            {
                //two points have a similar y, therfore we should try going horizontal

                bool bStartIsLess = p1.X < p2.X;

                // Horizontal leg: the same detour as the vertical branch with the roles of X and Y
                // exchanged.
                DevicesInWay intersectedDevices = FindDevicesInTheWay(boxes, p1, p2);

                // A clear segment gives [p1, p2].
                if (intersectedDevices.GetOverlap(false, false) == null)
                {
                    //nothing in the way, we're done
                    path.Add(p2);
                }
                else
                {
                    // dJump is the Y of the side run, dFeederOffset beyond whichever horizontal
                    // face of the extent is nearer to p1.Y. Example: extent Y from -3 to 7, p1.Y =
                    // 0, offset 2: 3 < 7, so dJump = -3 - 2 = -5.
                    double dJump;
                    if (p1.Y - intersectedDevices.GetOverlap(false, false).Min.Y < intersectedDevices.GetOverlap(false, false).Max.Y - p1.Y)
                    {
                        dJump = intersectedDevices.GetOverlap(false, false).Min.Y - dFeederOffset;
                    }
                    else
                    {
                        dJump = intersectedDevices.GetOverlap(false, false).Max.Y + dFeederOffset;
                    }

                    XYZ p1_2;
                    XYZ p2_2;
                    // Stops before and past the extent on the line, by travel direction. Example:
                    // p1 = (0,0), p2 = (100,0), extent X from 40 to 60, offset 2: travelling
                    // toward larger X gives p1_2 = (38,0) and p2_2 = (62,0).
                    if (bStartIsLess)
                    {
                        p1_2 = new XYZ(intersectedDevices.GetOverlap(false, false).Min.X - dFeederOffset, p1.Y, 0);
                        p2_2 = new XYZ(intersectedDevices.GetOverlap(false, false).Max.X + dFeederOffset, p2.Y, 0);
                    }
                    else
                    {
                        p1_2 = new XYZ(intersectedDevices.GetOverlap(false, false).Max.X + dFeederOffset, p1.Y, 0);
                        p2_2 = new XYZ(intersectedDevices.GetOverlap(false, false).Min.X - dFeederOffset, p2.Y, 0);
                    }


                    //arrows out of the sides of the breakers need to have valid exit paths
                    if ((bStartIsLess && p1_2.X - dFeederOffset < p1.X) || (!bStartIsLess && p1_2.X + dFeederOffset > p1.X))
                    {
                        //if our point is under the target block, extend orthogonally in the direction it was trying to exit
                        //and try again

                        if (startDirection == OneLineDiagram.EndSecondaryDirection.Up)
                        {
                            // Start too close to the extent's near face: with startDirection Up
                            // the start moves to dFeederOffset above the GetOverlap(false, false)
                            // extent at the same X, and the list routed from there replaces the
                            // one built so far.
                            p1 = new XYZ(p1.X, intersectedDevices.GetOverlap(false, false).Max.Y + dFeederOffset, 0);
                            path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                            return path;
                        }
                        else if (startDirection == OneLineDiagram.EndSecondaryDirection.Down)
                        {
                            // Down moves the start to dFeederOffset below the GetOverlap(false,
                            // true) extent instead.
                            p1 = new XYZ(p1.X, intersectedDevices.GetOverlap(false, true).Min.Y - dFeederOffset, 0);
                            path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                            return path;
                        }
                        else
                        {
                            // No vertical exit direction: the leg is drawn straight through as
                            // [p1, p2].
                            path.Add(p2);
                            return path;
                        }
                    }

                    //if our exit point in the target block, we need to shift somewhere out, or 
                    //at least to the other side of it
                    if ((bStartIsLess && p2_2.X + dFeederOffset > p2.X) || (!bStartIsLess && p2_2.X - dFeederOffset < p2.X))
                    {
                        // End too close past the extent's far face. For endDirection Up the
                        // substitute end lies dFeederOffset below the GetOverlap(false, false)
                        // extent at p2's X.
                        if (endDirection == OneLineDiagram.EndSecondaryDirection.Up)
                        {
                            XYZ ptNewP2 = new XYZ(p2.X, intersectedDevices.GetOverlap(false, false).Min.Y - dFeederOffset, 0);

                            // The route goes to the substitute end, then either closes vertically
                            // to p2 under bForceEnd or reports the substitute through newP2.
                            path = FindClearPath(p1, ptNewP2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);

                            if (bForceEnd)
                            {
                                path.Add(p2);
                                return path;
                            }

                            newP2 = ptNewP2;
                            return path;
                        }
                        else if (endDirection == OneLineDiagram.EndSecondaryDirection.Down)
                        {
                            // Down places the substitute end dFeederOffset above the
                            // GetOverlap(false, true) extent, with the same forced or reported
                            // finish.
                            XYZ ptNewP2 = new XYZ(p2.X, intersectedDevices.GetOverlap(false, true).Max.Y + dFeederOffset, 0);

                            path = FindClearPath(p1, ptNewP2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);

                            if (bForceEnd)
                            {
                                path.Add(p2);
                                return path;
                            }

                            newP2 = ptNewP2;
                            return path;
                        }
                        else
                        {
                            // No vertical end direction: forced calls go straight to p2, unforced
                            // ones fall through to the ordinary detour.
                            if (bForceEnd)
                            {
                                path.Add(p2);
                                return path;
                            }
                        }
                    }

                    // Corners of the side run at Y = dJump. Continuing the example: p1_3 = (38,-5)
                    // and p2_3 = (62,-5).
                    XYZ p1_3 = new XYZ(p1_2.X, dJump, 0);
                    XYZ p2_3 = new XYZ(p2_2.X, dJump, 0);


                    // A start already on the near stop is removed so the path begins at p1_3
                    // without a repeated point.
                    if (DMUtil.Eq(p1, p1_2))
                    {
                        //try not to draw lines over themselves
                        //that is path should not have duplicate sequential points if we were started on one of the gaps
                        //there is no gap until there is.. 
                        path.RemoveAt(0);//the path will get added to this point again below
                        p1 = p1_3;
                    }
                    else
                    {
                        // Otherwise the near stop follows p1, and the step to p1_3 is a vertical
                        // jog.
                        path.Add(p1_2);
                    }

                    // p1_3 and p2_3 share Y, so the nested call re-enters this horizontal branch
                    // for the side run and is asked to run through to p2_3.
                    List<XYZ> lMid = FindClearPath(p1_3, p2_3, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, false, OneLineDiagram.EndSecondaryDirection.None, true, depth + 1);
                    path.AddRange(lMid);

                    // Forced: back to p2_2 unless it is p2, then p2, giving (0,0), (38,0),
                    // (38,-5), (62,-5), (62,0), (100,0) for the example.
                    if (bForceEnd)
                    {
                        if (!DMUtil.Eq(p2, p2_2))
                        {
                            path.Add(p2_2);
                        }

                        path.Add(p2);
                    }
                    else
                    {
                        // Unforced: the path ends at p2_3, which newP2 reports to the caller.
                        newP2 = p2_3;
                    }

                    return path;
                }

            }
            else
            {
                // Offset points with both ends vertical form a Z: along X = p1.X to a crossing
                // height d, across to p2.X, then to p2. Example: p1 = (0,0), p2 = (10,20) gives d
                // = 10, p1d = (0,10), p2d = (10,10).
                if (startVertical && endVertical)
                {
                    //should be able to go in a Z shape

                    bool bStartIsLess = p1.Y < p2.Y;

                    double d = (p1.Y + p2.Y) / 2.0;
                    XYZ p1d = new XYZ(p1.X, d, 0);
                    XYZ p2d = new XYZ(p2.X, d, 0);

                    // The two vertical legs are checked separately, the first with
                    // GetOverlap(false, true) and the last with GetOverlap(true, false).
                    DevicesInWay dsBetween1_Above = FindDevicesInTheWay(boxes, p1, p1d);
                    DevicesInWay dsBetween2_Below = FindDevicesInTheWay(boxes, p2d, p2);

                    // Both vertical legs clear: only the crossing at height d remains to check.
                    if (dsBetween1_Above.GetOverlap(false, true) == null && dsBetween2_Below.GetOverlap(true, false) == null)
                    {
                        //fine
                        DevicesInWay dsBetweenMid = FindDevicesInTheWay(boxes, p1d, p2d);

                        XYZ pMid;
                        // If the crossing is blocked, the crossing height moves to just below
                        // (dMid) or just above (dMid2) the blocking extent, provided that line is
                        // itself clear and stays more than two offsets from the start or end
                        // height it approaches. Example: blocking Y from 8 to 12, offset 1: dMid =
                        // 7, which exceeds 0 + 2 while travelling toward larger Y, so d = 7 when
                        // that line is clear.
                        if (dsBetweenMid.GetOverlap(false, false) != null)
                        {
                            double dMid = dsBetweenMid.GetOverlap(false, false).Min.Y - dFeederOffset;
                            double dMid2 = dsBetweenMid.GetOverlap(false, false).Max.Y + dFeederOffset;

                            XYZ p1dMid = new XYZ(p1.X, dMid, 0);
                            XYZ p2dMid = new XYZ(p2.X, dMid, 0);

                            XYZ p1dMid2 = new XYZ(p1.X, dMid2, 0);
                            XYZ p2dMid2 = new XYZ(p2.X, dMid2, 0);

                            // Each candidate height is tested as a full horizontal line from p1.X
                            // to p2.X.
                            DevicesInWay dsBetweenMid1 = FindDevicesInTheWay(boxes, p1dMid, p2dMid);
                            DevicesInWay dsBetweenMid2 = FindDevicesInTheWay(boxes, p1dMid2, p2dMid2);

                            // Candidates are tried in order; if none passes, d stays at the
                            // midpoint and the nested crossing has to detour on its own.
                            if (bStartIsLess && dMid > p1.Y + (dFeederOffset * 2)
                                && dsBetweenMid1.GetOverlap(false, true) == null)
                            {
                                d = dMid;
                            }
                            else if (bStartIsLess && dMid2 < p2.Y - (dFeederOffset * 2)
                                && dsBetweenMid2.GetOverlap(false, true) == null)
                            {
                                d = dMid2;
                            }
                            else if (!bStartIsLess && dMid2 < p1.Y - (dFeederOffset * 2)
                                && dsBetweenMid2.GetOverlap(false, true) == null)
                            {
                                d = dMid2;
                            }
                            else if (!bStartIsLess && dMid > p2.Y + (dFeederOffset * 2)
                                && dsBetweenMid1.GetOverlap(false, true) == null)
                            {
                                d = dMid;
                            }

                            // The crossing endpoints are rebuilt at whichever height was chosen.
                            p1d = new XYZ(p1.X, d, 0);
                            p2d = new XYZ(p2.X, d, 0);
                        }

                        // p1d and p2d share Y, so the crossing is routed by the horizontal branch.
                        // bForceEnd false lets it stop beside an end-side blocker and report that
                        // point in pMid; its list normally starts at p1d, right after p1.
                        List<XYZ> lMid = FindClearPath(p1d, p2d, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, false, OneLineDiagram.EndSecondaryDirection.None, false, out pMid, depth + 1);
                        path.AddRange(lMid);

                        // A crossing that reached p2d only needs the final vertical leg to p2.
                        if (DMUtil.Eq(p2d, pMid))
                        {
                            path.Add(p2);
                        }
                        else
                        {
                            // Otherwise the remainder runs from pMid to p2 with a horizontal start
                            // and a vertical, forced end, which is the L branch below unless pMid
                            // and p2 line up.
                            lMid = FindClearPath(pMid, p2, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, true, OneLineDiagram.EndSecondaryDirection.None, true, depth + 1);
                            path.AddRange(lMid);
                        }
                    }
                    else if (dsBetween1_Above.GetOverlap(false, true) != null)
                    {
                        //shift p1 out of the way
                        if (bStartIsLess)
                        {
                            // First vertical leg blocked: the crossing height moves to
                            // dFeederOffset short of the blocking extent on the side the route
                            // approaches from.
                            d = dsBetween1_Above.GetOverlap(false, true).Min.Y - dFeederOffset;
                        }
                        else
                        {
                            d = dsBetween1_Above.GetOverlap(false, true).Max.Y + dFeederOffset;
                        }

                        // If that height comes within two offsets of the start, or behind it, the
                        // first leg has no room. Example: travelling toward larger Y, extent Min.Y
                        // = 2, offset 1, p1.Y = 0: d = 1 < 2. A sideways start direction then
                        // shifts the start beside the extent and restarts; otherwise d falls back
                        // to the midpoint.
                        if (bStartIsLess && d < p1.Y + (dFeederOffset * 2)
                            || !bStartIsLess && d > p1.Y - (dFeederOffset * 2))
                        {
                            //the new bump out would be too close, end orthogonally
                            if (startDirection == OneLineDiagram.EndSecondaryDirection.Right)
                            {
                                // startDirection Right moves the start dFeederOffset right of the
                                // extent at its own Y and reroutes with the same flags; the
                                // returned list begins at the shifted start.
                                p1 = new XYZ(dsBetween1_Above.GetOverlap(false, true).Max.X + dFeederOffset, p1.Y, 0);
                                path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                                return path;
                            }
                            else if (startDirection == OneLineDiagram.EndSecondaryDirection.Left)
                            {
                                // Left moves it dFeederOffset left of the extent, otherwise the
                                // same restart.
                                p1 = new XYZ(dsBetween1_Above.GetOverlap(false, true).Min.X - dFeederOffset, p1.Y, 0);
                                path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                                return path;
                            }
                            else
                            {
                                //can't fix it
                                d = (p1.Y + p2.Y) / 2.0;
                            }
                        }

                        // Crossing endpoints at the new height; the last leg from p2d to p2 is
                        // checked again because d changed.
                        p1d = new XYZ(p1.X, d, 0);
                        p2d = new XYZ(p2.X, d, 0);

                        dsBetween2_Below = FindDevicesInTheWay(boxes, p2d, p2);
                        // Last leg clear: cross at d and finish exactly as in the unblocked case.
                        if (dsBetween2_Below.GetOverlap(true, false) == null)
                        {
                            XYZ pMid;
                            List<XYZ> lMid = FindClearPath(p1d, p2d, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, false, OneLineDiagram.EndSecondaryDirection.None, false, out pMid, depth + 1);
                            path.AddRange(lMid);

                            if (DMUtil.Eq(p2d, pMid))
                            {
                                path.Add(p2);
                            }
                            else
                            {
                                lMid = FindClearPath(pMid, p2, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, true, OneLineDiagram.EndSecondaryDirection.None, true, depth + 1);
                                path.AddRange(lMid);
                            }
                        }
                        else
                        {
                            // Last leg also blocked: two routes are tried from points
                            // dFeederOffset beside the first-leg extent at height d, one on its
                            // Min.X side and one on its Max.X side, each routed on to p2 keeping
                            // endDirection and bForceEnd.
                            XYZ p1_2 = new XYZ(dsBetween1_Above.GetOverlap(false, true).Min.X - dFeederOffset, d, 0);

                            List<XYZ> lMid2 = FindClearPath(p1_2, p2, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                            // p1d is put at the head of each candidate so both describe the path
                            // from the crossing height, and PathLength compares them like for
                            // like.
                            lMid2.Insert(0, p1d);

                            XYZ p3_2 = new XYZ(dsBetween1_Above.GetOverlap(false, true).Max.X + dFeederOffset, d, 0);

                            // Max.X side candidate, built the same way.
                            List<XYZ> lMid3 = FindClearPath(p3_2, p2, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                            lMid3.Insert(0, p1d);

                            //these might not be mutually exclusive
                            if (PathLength(lMid2) < PathLength(lMid3))
                            {
                                // The shorter candidate follows p1; equal lengths take the Max.X
                                // side.
                                path.AddRange(lMid2);
                            }
                            else
                            {
                                path.AddRange(lMid3);
                            }
                        }
                    }
                    else
                    {
                        //shift p2 out of the way
                        if (bStartIsLess)
                        {
                            // Last vertical leg blocked: the crossing height is placed
                            // dFeederOffset past the far face of the end-side extent, so the last
                            // leg reaches p2 from beyond it.
                            d = dsBetween2_Below.GetOverlap(true, false).Max.Y + dFeederOffset;
                        }
                        else
                        {
                            d = dsBetween2_Below.GetOverlap(true, false).Min.Y - dFeederOffset;
                        }

                        // If that height comes within two offsets of p2, or beyond it, there is no
                        // room. Example: travelling toward larger Y, extent Max.Y = 19, offset 1,
                        // p2.Y = 20: d = 20 > 18. A sideways end direction then shifts the end;
                        // otherwise d falls back to the midpoint.
                        if (bStartIsLess && d > p2.Y - (dFeederOffset * 2)
                            || !bStartIsLess && d < p2.Y + (dFeederOffset * 2))
                        {
                            //the new bump out would be too close, end orthogonally
                            if (endDirection == OneLineDiagram.EndSecondaryDirection.Right)
                            {
                                // endDirection Right moves the end dFeederOffset left of the
                                // extent at p2's Y and reroutes toward that shifted end with the
                                // same flags.
                                p2 = new XYZ(dsBetween2_Below.GetOverlap(true, false).Min.X - dFeederOffset, p2.Y, 0);
                                path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                                return path;
                            }
                            else if (endDirection == OneLineDiagram.EndSecondaryDirection.Left)
                            {
                                // Left moves the end dFeederOffset right of the extent instead.
                                p2 = new XYZ(dsBetween2_Below.GetOverlap(true, false).Max.X + dFeederOffset, p2.Y, 0);
                                path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                                return path;
                            }
                            else
                            {
                                //can't fix it
                                d = (p1.Y + p2.Y) / 2.0;
                            }
                        }

                        p1d = new XYZ(p1.X, d, 0); ;
                        p2d = new XYZ(p2.X, d, 0); ;

                        // The first leg now spans p1 to the new p1d, so it is checked again.
                        dsBetween1_Above = FindDevicesInTheWay(boxes, p1, p1d);
                        if (dsBetween1_Above.GetOverlap(false, true) == null)
                        {
                            // If the crossing stops short, the remainder is routed from where it
                            // stopped.
                            XYZ pMid;
                            List<XYZ> lMid = FindClearPath(p1d, p2d, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, false, OneLineDiagram.EndSecondaryDirection.None, false, out pMid, depth + 1);
                            path.AddRange(lMid);

                            // When the crossing reached p2d, only the vertical leg to p2 remains.
                            if (DMUtil.Eq(p2d, pMid))
                            {
                                path.Add(p2);
                            }
                            else
                            {
                                lMid = FindClearPath(pMid, p2, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, true, OneLineDiagram.EndSecondaryDirection.None, true, depth + 1);
                                path.AddRange(lMid);
                            }
                        }
                        else
                        {
                            // First leg blocked as well: d is recomputed from the first-leg extent
                            // exactly as in the branch above, discarding the end-side height.
                            if (bStartIsLess)
                            {
                                d = dsBetween1_Above.GetOverlap(false, true).Min.Y - dFeederOffset;
                            }
                            else
                            {
                                d = dsBetween1_Above.GetOverlap(false, true).Max.Y + dFeederOffset;
                            }

                            p1d = new XYZ(p1.X, d, 0);
                            p2d = new XYZ(p2.X, d, 0);

                            // The two candidates step off dFeederOffset beside the first-leg
                            // extent at that height; the shorter route to p2 is kept, ties going
                            // to the Max.X side.
                            XYZ p1_2 = new XYZ(dsBetween1_Above.GetOverlap(false, true).Min.X - dFeederOffset, d, 0);

                            List<XYZ> lMid2 = FindClearPath(p1_2, p2, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                            lMid2.Insert(0, p1d);

                            XYZ p3_2 = new XYZ(dsBetween1_Above.GetOverlap(false, true).Max.X + dFeederOffset, d, 0);

                            List<XYZ> lMid3 = FindClearPath(p3_2, p2, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                            lMid3.Insert(0, p1d);

                            //these might not be mutually exclusive
                            if (PathLength(lMid2) < PathLength(lMid3))
                            {
                                path.AddRange(lMid2);
                            }
                            else
                            {
                                path.AddRange(lMid3);
                            }
                        }
                    }
                }
                else if (!startVertical && !endVertical)
                {
                    //should be able to go in a Z shape
                    //if part of it is taken out, we can safely go around

                    bool bStartIsLess = p1.X < p2.X;

                    // Both ends horizontal: the Z runs across from p1 to X = d, along X = d to
                    // p2.Y, then across to p2. Example: p1 = (0,0), p2 = (20,10) gives d = 10, p1d
                    // = (10,0), p2d = (10,10).
                    double d = (p1.X + p2.X) / 2.0;
                    XYZ p1d = new XYZ(d, p1.Y, 0);
                    XYZ p2d = new XYZ(d, p2.Y, 0);

                    // Each horizontal leg is checked on its own, the first with GetOverlap(false,
                    // true) and the last with GetOverlap(true, false).
                    DevicesInWay dsBetween1_Above = FindDevicesInTheWay(boxes, p1, p1d);
                    DevicesInWay dsBetween2_Below = FindDevicesInTheWay(boxes, p2d, p2);

                    if (dsBetween1_Above.GetOverlap(false, true) == null && dsBetween2_Below.GetOverlap(true, false) == null)
                    {
                        //fine
                        DevicesInWay dsBetweenMid = FindDevicesInTheWay(boxes, p1d, p2d);

                        XYZ pMid;
                        if (dsBetweenMid.GetOverlap(false, false) != null)
                        {
                            //if the above doesn't work, quess a new and run it again
                            //some thought into where the shift should occur should be made

                            //find a spot that isn't in the way on the intersected box
                            double dMid = dsBetweenMid.GetOverlap(false, false).Min.X - dFeederOffset;
                            // dMid and dMid2 are the X values dFeederOffset left and right of the
                            // blocking extent; each is accepted only if its vertical line is clear
                            // and it keeps more than two offsets from the start or end X it
                            // approaches.
                            double dMid2 = dsBetweenMid.GetOverlap(false, false).Max.X + dFeederOffset;

                            XYZ p1dMid = new XYZ(dMid, p1.Y, 0);
                            XYZ p2dMid = new XYZ(dMid, p2.Y, 0);

                            XYZ p1dMid2 = new XYZ(dMid2, p1.Y, 0);
                            XYZ p2dMid2 = new XYZ(dMid2, p2.Y, 0);

                            // Each candidate crossing is tested as a full vertical line from p1.Y
                            // to p2.Y at that X.
                            DevicesInWay dsBetweenMid1 = FindDevicesInTheWay(boxes, p1dMid, p2dMid);
                            DevicesInWay dsBetweenMid2 = FindDevicesInTheWay(boxes, p1dMid2, p2dMid2);

                            if (bStartIsLess && dMid > p1.X + (dFeederOffset * 2)
                                && dsBetweenMid1.GetOverlap(false, true) == null)
                            {
                                d = dMid;
                            }
                            else if (bStartIsLess && dMid2 < p2.X - (dFeederOffset * 2)
                                && dsBetweenMid2.GetOverlap(false, true) == null)
                            {
                                d = dMid2;
                            }
                            else if (!bStartIsLess && dMid2 < p1.X - (dFeederOffset * 2)
                                && dsBetweenMid2.GetOverlap(false, true) == null)
                            {
                                d = dMid2;
                            }
                            else if (!bStartIsLess && dMid > p2.X + (dFeederOffset * 2)
                                && dsBetweenMid1.GetOverlap(false, true) == null)
                            {
                                d = dMid;
                            }

                            // If no candidate passed, d is still the midpoint.
                            p1d = new XYZ(d, p1.Y, 0);
                            p2d = new XYZ(d, p2.Y, 0);
                        }

                        // p1d and p2d share X, so the vertical branch routes the crossing,
                        // unforced, reporting any early stop in pMid.
                        List<XYZ> lMid = FindClearPath(p1d, p2d, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, true, OneLineDiagram.EndSecondaryDirection.None, false, out pMid, depth + 1);
                        path.AddRange(lMid);

                        if (DMUtil.Eq(p2d, pMid))
                        {
                            path.Add(p2);
                        }
                        else
                        {
                            // From an early stop the remainder is routed with a vertical start and
                            // a horizontal, forced end.
                            lMid = FindClearPath(pMid, p2, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, false, OneLineDiagram.EndSecondaryDirection.None, true, depth + 1);
                            path.AddRange(lMid);
                        }
                    }
                    else if (dsBetween1_Above.GetOverlap(false, true) != null)
                    {
                        //shift p1 out of the way
                        if (bStartIsLess)
                        {
                            // First horizontal leg blocked: the crossing X is set dFeederOffset
                            // short of the start-side extent.
                            d = dsBetween1_Above.GetOverlap(false, true).Min.X - dFeederOffset;
                        }
                        else
                        {
                            d = dsBetween1_Above.GetOverlap(false, true).Max.X + dFeederOffset;
                        }

                        // Within two offsets of p1.X, or behind it: startDirection Up or Down
                        // moves the start past the extent and restarts; otherwise d returns to the
                        // midpoint.
                        if (bStartIsLess && d < p1.X + (dFeederOffset * 2)
                            || !bStartIsLess && d > p1.X - (dFeederOffset * 2))
                        {
                            //the new bump out would be too close, end orthogonally
                            if (startDirection == OneLineDiagram.EndSecondaryDirection.Up)
                            {
                                // Up puts the start dFeederOffset above the extent at the same X;
                                // the restarted list begins there instead of at p1.
                                p1 = new XYZ(p1.X, dsBetween1_Above.GetOverlap(false, true).Max.Y + dFeederOffset, 0);
                                path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                                return path;
                            }
                            else if (startDirection == OneLineDiagram.EndSecondaryDirection.Down)
                            {
                                // Down puts the start dFeederOffset below the extent.
                                p1 = new XYZ(p1.X, dsBetween1_Above.GetOverlap(false, true).Min.Y - dFeederOffset, 0);
                                path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                                return path;
                            }
                            else
                            {
                                //can't fix it
                                d = (p1.X + p2.X) / 2.0;
                            }
                        }

                        p1d = new XYZ(d, p1.Y, 0);
                        p2d = new XYZ(d, p2.Y, 0);

                        // The last leg is rechecked against the new crossing X.
                        dsBetween2_Below = FindDevicesInTheWay(boxes, p2d, p2);
                        if (dsBetween2_Below.GetOverlap(true, false) == null)
                        {
                            XYZ pMid;
                            List<XYZ> lMid = FindClearPath(p1d, p2d, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, true, OneLineDiagram.EndSecondaryDirection.None, false, out pMid, depth + 1);
                            path.AddRange(lMid);

                            if (DMUtil.Eq(p2d, pMid))
                            {
                                path.Add(p2);
                            }
                            else
                            {
                                lMid = FindClearPath(pMid, p2, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, false, OneLineDiagram.EndSecondaryDirection.None, true, depth + 1);
                                path.AddRange(lMid);
                            }
                        }
                        else
                        {
                            // Last leg also blocked: candidates start dFeederOffset below and
                            // above the first-leg extent at X = d and are routed on to p2 with
                            // horizontal flags; p1d heads each and the shorter is kept, ties going
                            // to the upper one.
                            XYZ p1_2 = new XYZ(d, dsBetween1_Above.GetOverlap(false, true).Min.Y - dFeederOffset, 0);

                            List<XYZ> lMid2 = FindClearPath(p1_2, p2, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, false, endDirection, bForceEnd, depth + 1);
                            lMid2.Insert(0, p1d);

                            XYZ p3_2 = new XYZ(d, dsBetween1_Above.GetOverlap(false, true).Max.Y + dFeederOffset, 0);

                            List<XYZ> lMid3 = FindClearPath(p3_2, p2, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, false, endDirection, bForceEnd, depth + 1);
                            lMid3.Insert(0, p1d);

                            //these might not be mutually exclusive
                            if (PathLength(lMid2) < PathLength(lMid3))
                            {
                                path.AddRange(lMid2);
                            }
                            else
                            {
                                path.AddRange(lMid3);
                            }
                        }
                    }
                    else
                    {
                        //shift p2 out of the way
                        if (bStartIsLess)
                        {
                            // Last horizontal leg blocked: the crossing X is set dFeederOffset
                            // past the far face of the end-side extent.
                            d = dsBetween2_Below.GetOverlap(true, false).Max.X + dFeederOffset;
                        }
                        else
                        {
                            d = dsBetween2_Below.GetOverlap(true, false).Min.X - dFeederOffset;
                        }

                        // Too close to p2.X or beyond it: endDirection Down or Up moves the end
                        // off the extent and reroutes; otherwise d returns to the midpoint.
                        if (bStartIsLess && d > p2.X - (dFeederOffset * 2)
                            || !bStartIsLess && d < p2.X + (dFeederOffset * 2))
                        {
                            //the new bump out would be too close, end orthogonally
                            if (endDirection == OneLineDiagram.EndSecondaryDirection.Down)
                            {
                                // Down puts the end dFeederOffset above the extent at p2's X.
                                p2 = new XYZ(p2.X, dsBetween2_Below.GetOverlap(true, false).Max.Y + dFeederOffset, 0);
                                path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                                return path;
                            }
                            else if (endDirection == OneLineDiagram.EndSecondaryDirection.Up)
                            {
                                // Up puts the end dFeederOffset below the extent.
                                p2 = new XYZ(p2.X, dsBetween2_Below.GetOverlap(true, false).Min.Y - dFeederOffset, 0);
                                path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                                return path;
                            }
                            else
                            {
                                //can't fix it
                                d = (p1.X + p2.X) / 2.0;
                            }
                        }

                        p1d = new XYZ(d, p1.Y, 0);
                        p2d = new XYZ(d, p2.Y, 0);

                        // The first leg is rechecked against the new crossing X.
                        dsBetween1_Above = FindDevicesInTheWay(boxes, p1, p1d);
                        if (dsBetween1_Above.GetOverlap(false, true) == null)
                        {
                            // As with the vertical Z, a short stop is continued from where the
                            // crossing ended.
                            XYZ pMid;
                            List<XYZ> lMid = FindClearPath(p1d, p2d, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, true, OneLineDiagram.EndSecondaryDirection.None, false, out pMid, depth + 1);
                            path.AddRange(lMid);

                            // A crossing that reached p2d needs only the final horizontal leg.
                            if (DMUtil.Eq(p2d, pMid))
                            {
                                path.Add(p2);
                            }
                            else
                            {
                                lMid = FindClearPath(pMid, p2, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, false, OneLineDiagram.EndSecondaryDirection.None, true, depth + 1);
                                path.AddRange(lMid);
                            }
                        }
                        else
                        {
                            // First leg blocked as well: d comes from the first-leg extent and the
                            // two vertical-offset candidates are compared by length as above.
                            if (bStartIsLess)
                            {
                                d = dsBetween1_Above.GetOverlap(false, true).Min.X - dFeederOffset;
                            }
                            else
                            {
                                d = dsBetween1_Above.GetOverlap(false, true).Max.X + dFeederOffset;
                            }

                            p1d = new XYZ(d, p1.Y, 0);
                            p2d = new XYZ(d, p2.Y, 0);

                            XYZ p1_2 = new XYZ(d, dsBetween1_Above.GetOverlap(false, true).Min.Y - dFeederOffset, 0);

                            List<XYZ> lMid2 = FindClearPath(p1_2, p2, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, false, endDirection, bForceEnd, depth + 1);
                            lMid2.Insert(0, p1d);

                            XYZ p3_2 = new XYZ(d, dsBetween1_Above.GetOverlap(false, true).Max.Y + dFeederOffset, 0);

                            List<XYZ> lMid3 = FindClearPath(p3_2, p2, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, false, endDirection, bForceEnd, depth + 1);
                            lMid3.Insert(0, p1d);

                            //these might not be mutually exclusive
                            if (PathLength(lMid2) < PathLength(lMid3))
                            {
                                path.AddRange(lMid2);
                            }
                            else
                            {
                                path.AddRange(lMid3);
                            }
                        }
                    }
                }
                else if (startVertical && !endVertical)
                {
                    //should be able to go in an L shape
                    XYZ p_m = new XYZ(p1.X, p2.Y, 0);
                    // L shape: along X = p1.X to the corner p_m = (p1.X, p2.Y), then across to p2;
                    // each leg is checked separately.
                    DevicesInWay ints1 = FindDevicesInTheWay(boxes, p1, p_m);
                    DevicesInWay ints2 = FindDevicesInTheWay(boxes, p_m, p2);

                    bool startLess = p1.Y < p2.Y;

                    if (ints1.GetOverlap(false, true) == null && ints2.GetOverlap(true, false) == null)
                    {
                        //not blue, no problem, run there directly.
                        //must be some case where this one or the opposite of it works differently.
                        //probably not.

                        path.Add(p_m);
                        path.Add(p2);
                    }
                    else if (ints1.GetOverlap(false, true) != null)
                    {
                        //the first intersection doesn't work, step around it
                        if (startLess)
                        {
                            // Vertical leg blocked: the corner stops dFeederOffset short of the
                            // blocking extent. Example: p1 = (0,0), p2 = (10,20), extent Y from 12
                            // to 15, offset 1: p_m = (0,11).
                            p_m = new XYZ(p1.X, ints1.GetOverlap(false, true).Min.Y - dFeederOffset, 0);
                        }
                        else
                        {
                            p_m = new XYZ(p1.X, ints1.GetOverlap(false, true).Max.Y + dFeederOffset, 0);
                        }

                        // If the shortened corner is within two offsets of p1, or behind it, the
                        // vertical leg has no room and startDirection decides the exit; the
                        // example's 11 is not below 2, so it passes.
                        if ((startLess && p_m.Y < p1.Y + (dFeederOffset * 2)) ||
                            (!startLess && p_m.Y > p1.Y - (dFeederOffset * 2)))
                        {
                            //the outside extension was too small, the destination will be directly to the side and unfixable

                            if (startDirection == OneLineDiagram.EndSecondaryDirection.Right)
                            {
                                // Right: the start moves dFeederOffset right of the extent at its
                                // own Y, and the corner jumps past the extent's far face on that
                                // new X.
                                p1 = new XYZ(ints1.GetOverlap(false, true).Max.X + dFeederOffset, p1.Y, 0);

                                if (startLess)
                                {
                                    p_m = new XYZ(p1.X, ints1.GetOverlap(false, true).Max.Y + dFeederOffset, 0);
                                }
                                else
                                {
                                    p_m = new XYZ(p1.X, ints1.GetOverlap(false, true).Min.Y - dFeederOffset, 0);
                                }

                                // From the new corner the route continues as a Z with horizontal
                                // ends toward p2, and the shifted start is put in front; the
                                // original p1 is not included.
                                path = FindClearPath(p_m, p2, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, false, endDirection, bForceEnd, depth + 1);
                                path.Insert(0, p1);
                                return path;
                            }
                            else if (startDirection == OneLineDiagram.EndSecondaryDirection.Left)
                            {
                                // Left mirrors Right on the extent's Min.X side.
                                p1 = new XYZ(ints1.GetOverlap(false, true).Min.X - dFeederOffset, p1.Y, 0);

                                if (startLess)
                                {
                                    p_m = new XYZ(p1.X, ints1.GetOverlap(false, true).Max.Y + dFeederOffset, 0);
                                }
                                else
                                {
                                    p_m = new XYZ(p1.X, ints1.GetOverlap(false, true).Min.Y - dFeederOffset, 0);
                                }

                                path = FindClearPath(p_m, p2, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, false, endDirection, bForceEnd, depth + 1);
                                path.Insert(0, p1);
                                return path;
                            }
                            else
                            {
                                // No sideways exit: the corner is recomputed short of the extent
                                // and used only if it lies strictly beyond p1 in the direction of
                                // travel.
                                if (startLess)
                                {
                                    p_m = new XYZ(p1.X, ints1.GetOverlap(false, true).Min.Y - dFeederOffset, 0);

                                    // The self-to-self call yields a list holding p_m, lEnd adds
                                    // the route from p_m to p2, and p1 is put in front.
                                    if (p_m.Y > p1.Y)
                                    {
                                        //only if it was below it do we even count it

                                        path = FindClearPath(p_m, p_m, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, true, OneLineDiagram.EndSecondaryDirection.None, bForceEnd, depth + 1);

                                        List<XYZ> lEnd = FindClearPath(p_m, p2, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                                        path.AddRange(lEnd);

                                        path.Insert(0, p1);
                                        return path;
                                    }
                                }
                                else
                                {
                                    p_m = new XYZ(p1.X, ints1.GetOverlap(false, true).Max.Y + dFeederOffset, 0);

                                    // Mirror for travel toward smaller Y: the corner must lie
                                    // strictly below p1.
                                    if (p_m.Y < p1.Y)
                                    {
                                        //only if it was below it do we even count it

                                        path = FindClearPath(p_m, p_m, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, true, OneLineDiagram.EndSecondaryDirection.None, bForceEnd, depth + 1);

                                        List<XYZ> lEnd = FindClearPath(p_m, p2, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                                        path.AddRange(lEnd);

                                        path.Insert(0, p1);
                                        return path;
                                    }
                                }

                                // Fallback: the original corner is restored and the horizontal leg
                                // from it is routed on its own, with p1 in front.
                                p_m = new XYZ(p1.X, p2.Y, 0);
                                path = FindClearPath(p_m, p2, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, false, endDirection, bForceEnd, depth + 1);
                                path.Insert(0, p1);
                                return path;
                            }
                        }

                        // Room before the extent: two candidates leave the shortened corner
                        // sideways to dFeederOffset left and right of the extent, each routed on
                        // to p2 as a vertical-start, horizontal-end L; p_m is put ahead of each.
                        XYZ p1_2 = new XYZ(ints1.GetOverlap(false, true).Min.X - dFeederOffset, p_m.Y, 0);

                        List<XYZ> lMid2 = FindClearPath(p1_2, p2, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, false, endDirection, bForceEnd, depth + 1);
                        lMid2.Insert(0, p_m);

                        XYZ p3_2 = new XYZ(ints1.GetOverlap(false, true).Max.X + dFeederOffset, p_m.Y, 0);

                        List<XYZ> lMid3 = FindClearPath(p3_2, p2, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, false, endDirection, bForceEnd, depth + 1);
                        lMid3.Insert(0, p_m);

                        //these might not be mutually exclusive
                        if (PathLength(lMid2) < PathLength(lMid3))
                        {
                            // The shorter candidate follows p1; on equal PathLength the Max.X side
                            // wins.
                            path.AddRange(lMid2);
                        }
                        else
                        {
                            path.AddRange(lMid3);
                        }
                    }
                    else
                    {
                        //the second intersection is wrong, step around it
                        bool endGreater = p1.X < p2.X;

                        // Horizontal leg blocked: endGreater records travel toward larger X, and
                        // the corner moves to dFeederOffset past the far face of the blocking
                        // extent on p2's Y. Example: extent X from 4 to 6 on Y = 20, offset 1,
                        // p2.X = 10: p_m = (7,20).
                        if (endGreater)
                        {
                            p_m = new XYZ(ints2.GetOverlap(true, false).Max.X + dFeederOffset, p2.Y, 0);
                        }
                        else
                        {
                            p_m = new XYZ(ints2.GetOverlap(true, false).Min.X - dFeederOffset, p2.Y, 0);
                        }

                        // If that point is within two offsets of p2, or beyond it, the last leg
                        // has no room; the example's 7 passes because it is not above 10 - 2 = 8.
                        if ((endGreater && p_m.X > p2.X - (dFeederOffset * 2)) ||
                            (!endGreater && p_m.X < p2.X + (dFeederOffset * 2)))
                        {
                            //the outside extension was too small, the destination will be directly to the side and unfixable

                            if (endDirection == OneLineDiagram.EndSecondaryDirection.Up)
                            {
                                // Up moves the end to dFeederOffset below the extent at p2's X and
                                // reroutes with the same flags.
                                p2 = new XYZ(p2.X, ints2.GetOverlap(true, false).Min.Y - dFeederOffset, 0);
                                path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                                return path;
                            }
                            else if (endDirection == OneLineDiagram.EndSecondaryDirection.Down)
                            {
                                // Down moves the end dFeederOffset above the extent.
                                p2 = new XYZ(p2.X, ints2.GetOverlap(true, false).Max.Y + dFeederOffset, 0);
                                path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                                return path;
                            }
                            else
                            {
                                // No vertical end direction: p_step sits on p1's X, dFeederOffset
                                // short of the end-side extent's Y faces, and is used only if
                                // strictly beyond p1 in the direction of travel.
                                if (startLess)
                                {
                                    XYZ p_step = new XYZ(p1.X, ints2.GetOverlap(true, false).Min.Y - dFeederOffset, 0);

                                    // The route runs from p_step to p_m, then from p_m on to p2,
                                    // with p1 put in front.
                                    if (p_step.Y > p1.Y)
                                    {
                                        //only if it was below it do we even count it

                                        path = FindClearPath(p_step, p_m, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, true, OneLineDiagram.EndSecondaryDirection.None, bForceEnd, depth + 1);

                                        List<XYZ> lEnd = FindClearPath(p_m, p2, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                                        path.AddRange(lEnd);

                                        path.Insert(0, p1);
                                        return path;
                                    }
                                }
                                else
                                {
                                    XYZ p_step = new XYZ(p1.X, ints2.GetOverlap(true, false).Max.Y + dFeederOffset, 0);

                                    if (p_step.Y < p1.Y)
                                    {
                                        //only if it was below it do we even count it

                                        path = FindClearPath(p_step, p_m, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, true, OneLineDiagram.EndSecondaryDirection.None, bForceEnd, depth + 1);

                                        List<XYZ> lEnd = FindClearPath(p_m, p2, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                                        path.AddRange(lEnd);

                                        path.Insert(0, p1);
                                        return path;
                                    }
                                }

                                // Fallback as in the vertical-leg case: restore the L corner and
                                // route the horizontal leg from it.
                                p_m = new XYZ(p1.X, p2.Y, 0);
                                path = FindClearPath(p_m, p2, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, false, endDirection, bForceEnd, depth + 1);
                                path.Insert(0, p1);
                                return path;
                            }
                        }

                        // Room beside the end: p1 to the point past the extent is routed unforced
                        // as a Z with vertical ends (unless the points line up), and p2 closes it
                        // along the Y that p_m and p2 share.
                        path = FindClearPath(p1, p_m, boxes, dFeederOffset, true, startDirection, true, OneLineDiagram.EndSecondaryDirection.None, false, depth + 1);
                        path.Add(p2);
                    }

                }
                else if (!startVertical && endVertical)
                {
                    //should be able to go in an L shape

                    XYZ p_m = new XYZ(p2.X, p1.Y, 0);
                    // Mirror L: across from p1 to the corner (p2.X, p1.Y), then along X = p2.X to
                    // p2; each leg is checked separately.
                    DevicesInWay ints1 = FindDevicesInTheWay(boxes, p1, p_m);
                    DevicesInWay ints2 = FindDevicesInTheWay(boxes, p_m, p2);

                    bool startLess = p1.X < p2.X;

                    if (ints1.GetOverlap(false, true) == null && ints2.GetOverlap(true, false) == null)
                    {
                        //not blue, no problem, run there directly.
                        //must be some case where this one or the opposite of it works differently.
                        //probably not.

                        path.Add(p_m);
                        path.Add(p2);
                    }
                    else if (ints1.GetOverlap(false, true) != null)
                    {
                        //the first intersection doesn't work, step around it
                        if (startLess)
                        {
                            // Horizontal leg blocked: the corner stops dFeederOffset short of the
                            // extent on p1's Y. Example: p1 = (0,0), p2 = (20,10), extent X from
                            // 12 to 15, offset 1: p_m = (11,0).
                            p_m = new XYZ(ints1.GetOverlap(false, true).Min.X - dFeederOffset, p1.Y, 0);
                        }
                        else
                        {
                            p_m = new XYZ(ints1.GetOverlap(false, true).Max.X + dFeederOffset, p1.Y, 0);
                        }

                        // Within two offsets of p1.X, or behind it: startDirection Up or Down
                        // picks the exit.
                        if ((startLess && p_m.X < p1.X + (dFeederOffset * 2)) ||
                            (!startLess && p_m.X > p1.X - (dFeederOffset * 2)))
                        {
                            //the outside extension was too small, the destination will be directly to the side and unfixable

                            if (startDirection == OneLineDiagram.EndSecondaryDirection.Up)
                            {
                                // Up moves the start dFeederOffset above the extent and puts the
                                // corner past the extent's far X face at that height; the route
                                // continues as a Z with vertical ends, shifted start in front.
                                p1 = new XYZ(p1.X, ints1.GetOverlap(false, true).Max.Y + dFeederOffset, 0);

                                if (startLess)
                                {
                                    p_m = new XYZ(ints1.GetOverlap(false, true).Max.X + dFeederOffset, p1.Y, 0);
                                }
                                else
                                {
                                    p_m = new XYZ(ints1.GetOverlap(false, true).Min.X - dFeederOffset, p1.Y, 0);
                                }

                                path = FindClearPath(p_m, p2, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                                path.Insert(0, p1);
                                return path;
                            }
                            else if (startDirection == OneLineDiagram.EndSecondaryDirection.Down)
                            {
                                // Down uses the extent's Min.Y side for the shifted start.
                                p1 = new XYZ(p1.X, ints1.GetOverlap(false, true).Min.Y - dFeederOffset, 0);

                                if (startLess)
                                {
                                    p_m = new XYZ(ints1.GetOverlap(false, true).Max.X + dFeederOffset, p1.Y, 0);
                                }
                                else
                                {
                                    p_m = new XYZ(ints1.GetOverlap(false, true).Min.X - dFeederOffset, p1.Y, 0);
                                }

                                path = FindClearPath(p_m, p2, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                                path.Insert(0, p1);
                                return path;
                            }
                            else
                            {
                                // No vertical exit: a corner short of the extent is used only if
                                // strictly beyond p1; otherwise the original corner is restored
                                // below.
                                if (startLess)
                                {
                                    p_m = new XYZ(ints1.GetOverlap(false, true).Min.X - dFeederOffset, p1.Y, 0);

                                    if (p_m.X > p1.X)
                                    {
                                        //only in it was into it, do we even count it

                                        path = FindClearPath(p_m, p_m, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, false, OneLineDiagram.EndSecondaryDirection.None, bForceEnd, depth + 1);

                                        List<XYZ> lEnd = FindClearPath(p_m, p2, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, false, endDirection, bForceEnd, depth + 1);
                                        path.AddRange(lEnd);

                                        path.Insert(0, p1);
                                        return path;
                                    }
                                }
                                else
                                {
                                    p_m = new XYZ(ints1.GetOverlap(false, true).Max.X + dFeederOffset, p1.Y, 0);

                                    if (p_m.X < p1.X)
                                    {
                                        //only in it was into it, do we even count it

                                        path = FindClearPath(p_m, p_m, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, false, OneLineDiagram.EndSecondaryDirection.None, bForceEnd, depth + 1);

                                        List<XYZ> lEnd = FindClearPath(p_m, p2, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, false, endDirection, bForceEnd, depth + 1);
                                        path.AddRange(lEnd);

                                        path.Insert(0, p1);
                                        return path;
                                    }
                                }

                                // Fallback: the vertical leg from the original corner is routed on
                                // its own, with p1 in front.
                                p_m = new XYZ(p2.X, p1.Y, 0);
                                path = FindClearPath(p_m, p2, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                                path.Insert(0, p1);
                                return path;
                            }
                        }

                        // Room before the extent: candidates go dFeederOffset below and above the
                        // extent on the shortened corner's X, each routed as a horizontal-start,
                        // vertical-end L; the shorter, with p_m ahead, follows p1, ties taking the
                        // upper one.
                        XYZ p1_2 = new XYZ(p_m.X, ints1.GetOverlap(false, true).Min.Y - dFeederOffset, 0);

                        List<XYZ> lMid2 = FindClearPath(p1_2, p2, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                        lMid2.Insert(0, p_m);

                        XYZ p3_2 = new XYZ(p_m.X, ints1.GetOverlap(false, true).Max.Y + dFeederOffset, 0);

                        List<XYZ> lMid3 = FindClearPath(p3_2, p2, boxes, dFeederOffset, false, OneLineDiagram.EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                        lMid3.Insert(0, p_m);

                        //these might not be mutually exclusive
                        if (PathLength(lMid2) < PathLength(lMid3))
                        {
                            path.AddRange(lMid2);
                        }
                        else
                        {
                            path.AddRange(lMid3);
                        }
                    }
                    else
                    {
                        //the second intersection is wrong, step around it
                        bool endGreater = p1.Y < p2.Y;

                        // Vertical leg blocked: endGreater records travel toward larger Y, and the
                        // corner moves dFeederOffset past the far Y face of the end-side extent on
                        // p2's X.
                        if (endGreater)
                        {
                            p_m = new XYZ(p2.X, ints2.GetOverlap(true, false).Max.Y + dFeederOffset, 0);
                        }
                        else
                        {
                            p_m = new XYZ(p2.X, ints2.GetOverlap(true, false).Min.Y - dFeederOffset, 0);
                        }

                        // Too close to p2.Y or beyond it: endDirection Left or Right shifts the
                        // end; with neither, a stepped route through p_step is tried.
                        if ((endGreater && p_m.Y > p2.Y - (dFeederOffset * 2)) ||
                            (!endGreater && p_m.Y < p2.Y + (dFeederOffset * 2)))
                        {
                            //the outside extension was too small, the destination will be directly to the side and unfixable

                            if (endDirection == OneLineDiagram.EndSecondaryDirection.Left)
                            {
                                // Left moves the end dFeederOffset right of the extent at p2's Y
                                // and reroutes with the same flags.
                                p2 = new XYZ(ints2.GetOverlap(true, false).Max.X + dFeederOffset, p2.Y, 0);
                                path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                                return path;
                            }
                            else if (endDirection == OneLineDiagram.EndSecondaryDirection.Right)
                            {
                                // Right moves the end dFeederOffset left of the extent.
                                p2 = new XYZ(ints2.GetOverlap(true, false).Min.X - dFeederOffset, p2.Y, 0);
                                path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                                return path;
                            }
                            else
                            {
                                if (startLess)
                                {
                                    // p_step sits on p1's Y, dFeederOffset short of the extent's X
                                    // faces, and counts only if strictly beyond p1; the route then
                                    // runs p_step to p_m to p2 with p1 in front.
                                    XYZ p_step = new XYZ(ints2.GetOverlap(true, false).Min.X - dFeederOffset, p1.Y, 0);

                                    if (p_step.X > p1.X)
                                    {
                                        //only in it was into it, do we even count it

                                        path = FindClearPath(p_step, p_m, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, false, OneLineDiagram.EndSecondaryDirection.None, bForceEnd, depth + 1);

                                        List<XYZ> lEnd = FindClearPath(p_m, p2, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                                        path.AddRange(lEnd);

                                        path.Insert(0, p1);
                                        return path;
                                    }
                                }
                                else
                                {
                                    XYZ p_step = new XYZ(ints2.GetOverlap(true, false).Max.X + dFeederOffset, p1.Y, 0);

                                    if (p_step.X < p1.X)
                                    {
                                        //only in it was into it, do we even count it

                                        path = FindClearPath(p_step, p_m, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, false, OneLineDiagram.EndSecondaryDirection.None, bForceEnd, depth + 1);

                                        List<XYZ> lEnd = FindClearPath(p_m, p2, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                                        path.AddRange(lEnd);

                                        path.Insert(0, p1);
                                        return path;
                                    }
                                }

                                // Fallback to the original corner, with the vertical leg routed
                                // from it.
                                p_m = new XYZ(p2.X, p1.Y, 0);
                                path = FindClearPath(p_m, p2, boxes, dFeederOffset, true, OneLineDiagram.EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                                path.Insert(0, p1);
                                return path;
                            }
                        }

                        // Room past the extent: p1 to p_m is routed unforced as a Z with
                        // horizontal ends, and p2 closes it along the X that p_m and p2 share.
                        path = FindClearPath(p1, p_m, boxes, dFeederOffset, false, startDirection, false, OneLineDiagram.EndSecondaryDirection.None, false, depth + 1);
                        path.Add(p2);
                    }
                }
            }

            // Branches that did not return early end here with their assembled list.
            return path;
        }
    }
}
