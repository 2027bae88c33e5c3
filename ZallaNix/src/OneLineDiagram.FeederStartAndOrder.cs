/*
 * Picks where a new feeder line on a one-line diagram view should start and which connection side
 * it leaves from, and orders a panel's outgoing feeders by their drawn geometry.
 * GetDefaultFeederStart first tries to branch off an existing drawn segment of the same circuit
 * that lies nearest the target point. If that gives no answer, it chooses among the upstream
 * panel's connection points and then moves the chosen point out of the padded boxes of other
 * circuits' first segments. GetCircuitFeederOrder gathers the first segments listed under the
 * panel's Link_FeederDownstream ids and sorts them by start coordinate. GetCircuitFirstDeviceOrder
 * reuses that list and re-sorts it by each circuit's first device, with the compare helpers
 * breaking ties by coordinate and then ElementId.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix
{
  public static partial class OneLineDiagram
  {
    /// <summary>
    /// Returns the start point and sets sUpstreamOutName to the exit side. The segment-branch path
    /// returns early. Otherwise the panel path runs when panelUpstream is set. The result is null
    /// only when panelUpstream is null and the segment path found nothing usable.
    /// </summary>
    public static XYZ GetDefaultFeederStart(FamilyInstance panelUpstream, ElectricalSystem es, FamilyInstance deviceDownstream, XYZ pEnd, View viewOneLine, bool bRiser, bool favorToAbove, bool favorToRight, out string sUpstreamOutName)
    {
      // Default exit name, left unchanged if neither the segment path nor the panel path picks
      // another one.
      sUpstreamOutName = Connection_ToRightDown;
      XYZ pReturnPoint = null;
      // viewOneLine is still dereferenced further down on the segment path and the obstacle pass,
      // so the view must be non-null whenever those paths run.
      Document doc = panelUpstream != null ? panelUpstream.Document : viewOneLine.Document;
      if (es != null)
      {
        // 沿既有段軸側插入端點（距 pEnd 最近者）
        XYZ pNearEnd = null;
        XYZ pFarEnd = null;
        XYZ pTangentSegEnd = null;
        FamilyInstance fiBestSeg = null;
        FamilyInstance fiTangentSeg = null;
        // A negative value marks that no candidate segment has been taken yet; the first usable
        // segment always sets the best distance directly.
        double dBestDist = -1;
        bool bHasTangentSeg = false;
        // Caches per downstream id whether it resolves to a FamilyInstance, so several segments
        // sharing a downstream element look it up only once.
        Dictionary<ElementId, bool> dictDownValid = new Dictionary<ElementId, bool>();
        foreach (FamilyInstance fiFeeder in OneLineDiagram.FeederFromCircuit(es, viewOneLine.Id))
        {
          DMElementInfo infoFeeder = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeeder);
          ElementId idDown;
          // Only segments that carry a Link_Downstream id and lead to some device other than
          // deviceDownstream are candidates, so deviceDownstream must not be null here.
          if (infoFeeder.TryGetId("Link_Downstream", out idDown) && idDown != deviceDownstream.Id)
          {
            bool valid = false;
            if (dictDownValid.TryGetValue(idDown, out valid))
            {
              if (!valid)
                continue;
            }
            else
            {
              Element elDown = doc.GetElement(idDown) as FamilyInstance;
              dictDownValid.Add(idDown, elDown != null);
              if (elDown == null
                  || !elDown.IsValidObject)
              {
                continue;
              }
            }
            XYZ start, end;
            if (OneLineDiagram.GetFeederPoints(fiFeeder, out start, out end))
            {
              // For the first candidate, whichever endpoint is closer to pEnd becomes pNearEnd,
              // and the other endpoint becomes pFarEnd.
              if (dBestDist < 0)
              {
                if (start.DistanceTo(pEnd) < end.DistanceTo(pEnd))
                {
                  dBestDist = start.DistanceTo(pEnd);
                  pNearEnd = start;
                  pFarEnd = end;
                  fiBestSeg = fiFeeder;
                }
                else
                {
                  dBestDist = end.DistanceTo(pEnd);
                  pNearEnd = end;
                  pFarEnd = start;
                  fiBestSeg = fiFeeder;
                }
              }
              else
              {
                // Start and end are tested in turn, and the end test compares against the possibly
                // just-updated best. A tie within the 0.01 tolerance records this segment as a
                // tangent one meeting at the same near point, keeping its other end in
                // pTangentSegEnd. A strictly nearer endpoint replaces the best and clears the
                // tangent flag.
                if (start.DistanceTo(pEnd).EqLess(dBestDist))
                {
                  if (start.DistanceTo(pEnd).Eq(dBestDist, 0.01))
                  {
                    bHasTangentSeg = true;
                    fiTangentSeg = fiFeeder;
                    pTangentSegEnd = end;
                  }
                  else
                  {
                    bHasTangentSeg = false;
                    dBestDist = start.DistanceTo(pEnd);
                    pNearEnd = start;
                    pFarEnd = end;
                    fiBestSeg = fiFeeder;
                  }
                }
                // Mirror of the start test. For example, if the best distance is 5 and this
                // segment's start is at distance 5 and its end at distance 0, the start marks it
                // tangent. The end then replaces the best with distance 0 and resets
                // bHasTangentSeg.
                if (end.DistanceTo(pEnd).EqLess(dBestDist))
                {
                  if (end.DistanceTo(pEnd).Eq(dBestDist, 0.01))
                  {
                    bHasTangentSeg = true;
                    fiTangentSeg = fiFeeder;
                    pTangentSegEnd = start;
                  }
                  else
                  {
                    bHasTangentSeg = false;
                    dBestDist = end.DistanceTo(pEnd);
                    pNearEnd = end;
                    pFarEnd = start;
                    fiBestSeg = fiFeeder;
                  }
                }
              }
            }
          }
        }
        if (pNearEnd != null)
        {
          // Two segments meet at pNearEnd, so the branch starts there without splitting anything;
          // only the exit side has to be chosen.
          if (bHasTangentSeg)
          {
            // 判定分支所在的段到底是水平還是垂直
            double d = pEnd.X - pNearEnd.X;
            double d1 = pEnd.Y - pNearEnd.Y;
            // n1 runs along the best segment toward the shared point and n2 along the tangent
            // segment toward it, while n3 points from the shared point to pEnd. A dot product of
            // at least 0.9 means two directions are almost parallel and point the same way.
            XYZ n1 = (pNearEnd - pFarEnd).Normalize();
            XYZ n2 = (pNearEnd - pTangentSegEnd).Normalize();
            XYZ n3 = (pEnd - pNearEnd).Normalize();

            if(Math.Abs(d) > Math.Abs(d1))
            {
              // 水平段：看段兩端，分支多半在左/右側
              if(n1.DotProduct(n2) < 0.9)
              {
                // 段內含分支片段：依分支在段內相對位置判定
                if (pEnd.X < pNearEnd.X)
                {
                  // n3 below 0.9 against both n1 and n2 means pEnd does not lie straight beyond
                  // the shared point along either segment.
                  if(n3.DotProduct(n1) < 0.9 && n3.DotProduct(n2) < 0.9)
                  {
                    // 分支指向遠離兩端 → 從內側插入
                    sUpstreamOutName = Connection_ToRightFromSegment;
                    return pNearEnd;
                  }
                  else
                  {
                    // 分支沿任一端方向 → 從外側插入
                    sUpstreamOutName = Connection_ToLeftFromSegment;
                    return pNearEnd;
                  }
                }
                else
                {
                  if(n3.DotProduct(n1) < 0.9 && n3.DotProduct(n2) < 0.9)
                  {
                    sUpstreamOutName = Connection_ToLeftFromSegment;
                    return pNearEnd;
                  }
                  else
                  {
                    sUpstreamOutName = Connection_ToRightFromSegment;
                    return pNearEnd;
                  }
                }
              } 
              else
              {
                // When both segments come from the same direction, only the sign of the Y offset
                // to pEnd decides below or above.
                if (pEnd.Y < pNearEnd.Y)
                {
                  sUpstreamOutName = Connection_ToBelowFromSegment;
                  return pNearEnd;
                }
                else
                {
                  sUpstreamOutName = Connection_ToAboveFromSegment;
                  return pNearEnd;
                }
              }
            }
            else
            {
              //垂直段：分支在上/下側
              if((pNearEnd - pFarEnd).Normalize().DotProduct((pNearEnd - pTangentSegEnd).Normalize()) < 0.9)
              {
                // 段內含分支片段：依分支在段內相對位置判定
                if (pEnd.Y < pNearEnd.Y)
                {
                  if(n3.DotProduct(n1) < 0.9 && n3.DotProduct(n2) < 0.9)
                  {
                    sUpstreamOutName = Connection_ToBelowFromSegment;
                    return pNearEnd;
                  }
                  else
                  {
                    sUpstreamOutName = Connection_ToAboveFromSegment;
                    return pNearEnd;
                  }
                }
                else
                {
                  if(n3.DotProduct(n1) < 0.9 && n3.DotProduct(n2) < 0.9)
                  {
                    sUpstreamOutName = Connection_ToAboveFromSegment;
                    return pNearEnd;
                  }
                  else
                  {
                    sUpstreamOutName = Connection_ToBelowFromSegment;
                    return pNearEnd;
                  }
                }
              }
              else
              {
                // Same-direction segments here: the sign of the X offset to pEnd decides left or
                // right.
                if (pEnd.X < pNearEnd.X)
                {
                  sUpstreamOutName = Connection_ToLeftFromSegment;
                  return pNearEnd;
                }
                else
                {
                  sUpstreamOutName = Connection_ToRightFromSegment;
                  return pNearEnd;
                }
              }
            }
          }

          // 非相切：分割最近段，依段走向判定插入方向
          XYZ pBranchSplit = null;
          // SplitSegment fills pBranchSplit on success, and that point is returned. If the split
          // fails, control falls through to the panel path, or to a null result when there is no
          // panel.
          if (OneLineDiagram.SplitSegment(fiBestSeg, viewOneLine, ref pBranchSplit))
          {
            // Unlike the tangent case, orientation comes from the segment's own run. For example,
            // near (0,0) and far (0,10) give dx 0 < dy 10, so the segment is vertical, and pEnd at
            // (-3,5) yields ToLeftFromSegment.
            double dx = Math.Abs(pFarEnd.X - pNearEnd.X);
            double dy = Math.Abs(pFarEnd.Y - pNearEnd.Y);
            if (dx < dy)
            {
              // 段為垂直走向 → 依 X 判定左右
              if (pEnd.X - pNearEnd.X < 0)
              {
                sUpstreamOutName = Connection_ToLeftFromSegment;
              }
              else
              {
                sUpstreamOutName = Connection_ToRightFromSegment;
              }
            }
            else
            {
              // 段為水平走向 → 依 Y 判定上下
              if (pEnd.Y - pNearEnd.Y < 0)
              {
                sUpstreamOutName = Connection_ToBelowFromSegment;
              }
              else
              {
                sUpstreamOutName = Connection_ToAboveFromSegment;
              }
            }
            return pBranchSplit;
          }
        }
      }

      if(panelUpstream != null)
      {
        // The connection info supplies the candidate outlets in UpstreamConnections and per-side
        // entries (ToRight, ToLeft, ToBelow, ToAbove) with p1/p2 endpoints.
        PanelConnectionInfo info = GetPanelConnectionInfo(panelUpstream, es, true);

        XYZ ptCand = null;
        // A single outlet is used as is; with none, ptCand stays null and the panel's insertion
        // point is used below.
        if (info.UpstreamConnections.Count == 1)
        {
          sUpstreamOutName = info.UpstreamConnections.First().sUpstreamOutName;
          ptCand = info.UpstreamConnections.First().pUpstreamOutLocation;
        }
        else if (info.UpstreamConnections.Count > 1)
        {
          // Zero means no outlet has been chosen yet, and -1 marks a choice so that the later
          // stages are skipped. The scoring loop below reuses this variable as its best score.
          double dMainDist = 0;
          // Riser priority is right when favorToRight is set or there is no left, then left unless
          // favorToRight, then below unless favorToAbove with an above side present, then above,
          // and finally left as a last resort.
          if (bRiser)
          {
            if (info.ToRight != null && (favorToRight || info.ToLeft == null))
            {
              dMainDist = -1;
              sUpstreamOutName = Connection_ToRightDown;
              ptCand = info.ToRight.p1;
            }
            else if (info.ToLeft != null && !favorToRight)
            {
              dMainDist = -1;
              sUpstreamOutName = Connection_ToLeftDown;
              ptCand = info.ToLeft.p1;
            }
            else if (info.ToBelow != null && (!favorToAbove || info.ToAbove == null))
            {
              dMainDist = -1;
              sUpstreamOutName = Connection_ToBelowRight;
              ptCand = info.ToBelow.p1;
            }
            else if (info.ToAbove != null)
            {
              dMainDist = -1;
              sUpstreamOutName = Connection_ToAboveRight;
              ptCand = info.ToAbove.p1;
            }
            else if (info.ToLeft != null)
            {
              dMainDist = -1;
              sUpstreamOutName = Connection_ToLeftDown;
              ptCand = info.ToLeft.p1;
            }
          }

          // Centered test per side: pEnd must lie strictly within the side's p1–p2 span and beyond
          // that side, and is then projected onto it. The sides are checked above, below, left,
          // right, so a later match overwrites an earlier one.
          if (dMainDist == 0)
          {
            // 上
            if (info.ToAbove != null)
            {
              // Example: ToAbove p1 (0,5), p2 (4,5) and pEnd (2,9) satisfy 0<2<4 and 9>5, giving
              // ToAboveCentered at (2,5,0).
              if (info.ToAbove.p1.X < pEnd.X && pEnd.X < info.ToAbove.p2.X && pEnd.Y > info.ToAbove.p1.Y)
              {
                dMainDist = -1;
                sUpstreamOutName = Connection_ToAboveCentered;
                ptCand = new XYZ(pEnd.X, info.ToAbove.p1.Y, 0);
              }
              else if (bRiser && (info.ToBelow == null || info.ToAbove.p1.Y < pEnd.Y))
              {
                dMainDist = -1;
                sUpstreamOutName = Connection_ToAboveRight;
                ptCand = info.ToAbove.p1;
              }
            }
            // 下
            if (info.ToBelow != null)
            {
              if (info.ToBelow.p1.X < pEnd.X && pEnd.X < info.ToBelow.p2.X && pEnd.Y < info.ToBelow.p1.Y)
              {
                dMainDist = -1;
                sUpstreamOutName = Connection_ToBelowCentered;
                ptCand = new XYZ(pEnd.X, info.ToBelow.p1.Y, 0);
              }
              else if (bRiser)
              {
                dMainDist = -1;
                sUpstreamOutName = Connection_ToBelowRight;
                ptCand = info.ToBelow.p1;
              }
            }
            // 左
            if (info.ToLeft != null)
            {
              // For the left and right sides the span is taken from p2.Y up to p1.Y, so p2 is
              // expected to be the lower end.
              if (info.ToLeft.p2.Y < pEnd.Y && pEnd.Y < info.ToLeft.p1.Y && pEnd.X < info.ToLeft.p1.X)
              {
                dMainDist = -1;
                sUpstreamOutName = Connection_ToLeftCentered;
                ptCand = new XYZ(info.ToLeft.p1.X, pEnd.Y, 0);
              }
              else if (bRiser && (info.ToRight == null || info.ToLeft.p1.X > pEnd.X))
              {
                dMainDist = -1;
                sUpstreamOutName = Connection_ToLeftDown;
                ptCand = info.ToLeft.p1;
              }
            }
            // 右
            if (info.ToRight != null)
            {
              if (info.ToRight.p2.Y < pEnd.Y && pEnd.Y < info.ToRight.p1.Y && pEnd.X > info.ToRight.p1.X)
              {
                dMainDist = -1;
                sUpstreamOutName = Connection_ToRightCentered;
                ptCand = new XYZ(info.ToRight.p1.X, pEnd.Y, 0);
              }
              else if (bRiser)
              {
                dMainDist = -1;
                sUpstreamOutName = Connection_ToRightDown;
                ptCand = info.ToRight.p1;
              }
            }
          }

          // Fallback scoring: dMain is how far pEnd lies beyond the outlet in its outward
          // direction, and dPanel is the sideways offset. The highest dMain wins, and ties within
          // 0.01 go to the smaller dPanel. Outlets with an unrecognised name score dMain 0.
          if (dMainDist == 0)
          {
            double dPanelDist = 0;
            bool bToRight = false;
            foreach (UpstreamConnectionInfo up in info.UpstreamConnections)
            {
              double dMain = 0;
              double dPanel = 0;
              bool bLocalRight = false;
              // Example: pEnd (10,0), a right outlet at (2,0) gives dMain 8, while a below outlet
              // at (0,-2) gives dMain -2, so the right outlet wins.
              if (up.sUpstreamOutName == Connection_ToAboveCentered || up.sUpstreamOutName == Connection_ToAboveLeft || up.sUpstreamOutName == Connection_ToAboveRight)
              {
                dMain = pEnd.Y - up.pUpstreamOutLocation.Y;
                dPanel = Math.Abs(pEnd.X - up.pUpstreamOutLocation.X);
              }
              else if (up.sUpstreamOutName == Connection_ToBelowCentered || up.sUpstreamOutName == Connection_ToBelowLeft || up.sUpstreamOutName == Connection_ToBelowRight)
              {
                dMain = up.pUpstreamOutLocation.Y - pEnd.Y;
                dPanel = Math.Abs(pEnd.X - up.pUpstreamOutLocation.X);
              }
              else if (up.sUpstreamOutName == Connection_ToLeftCentered || up.sUpstreamOutName == Connection_ToLeftUp || up.sUpstreamOutName == Connection_ToLeftDown)
              {
                dMain = up.pUpstreamOutLocation.X - pEnd.X;
                dPanel = Math.Abs(pEnd.Y - up.pUpstreamOutLocation.Y);
              }
              else if (up.sUpstreamOutName == Connection_ToRightCentered || up.sUpstreamOutName == Connection_ToRightUp || up.sUpstreamOutName == Connection_ToRightDown)
              {
                bLocalRight = true;
                dMain = pEnd.X - up.pUpstreamOutLocation.X;
                dPanel = Math.Abs(pEnd.Y - up.pUpstreamOutLocation.Y);
              }
              // The first outlet is always accepted because ptCand is still null then.
              if (ptCand == null || dMain > dMainDist || ( dMain.Eq(dMainDist, 0.01) && dPanel < dPanelDist))
              {
                // With favorToRight set, once a right-side outlet holds the best slot no later
                // outlet can replace it.
                if (!favorToRight || !bToRight)
                {
                  bToRight = bLocalRight;
                  dMainDist = dMain;
                  dPanelDist = dPanel;
                  sUpstreamOutName = up.sUpstreamOutName;
                  ptCand = up.pUpstreamOutLocation;
                }
              }
            }
          }
        }
        // Panel insertion point is the fallback when no outlet was found.
        pReturnPoint = DMUtil.InsertionPoint(panelUpstream);
        if (ptCand != null)
        {
          pReturnPoint = ptCand;
        }
        // point stays fixed as the reference. pV and pH are two alternative positions pushed out
        // of obstacle boxes along different axes, and they stay equal for the Down/Up/Right/Left
        // exits.
        XYZ point = pReturnPoint;
        XYZ pV = point;
        XYZ pH = point;
        bool bDone = true;
        // Padded obstacle boxes are cached by feeder id so that restarted passes do not rebuild
        // them.
        Dictionary<int, BoundingBoxXYZ> dictBound = new Dictionary<int, BoundingBoxXYZ>();
        DMElementInfo infoDevice = ElementInfo.GetOneLineInstanceDeviceInfo(panelUpstream);
        // Each hit breaks out and restarts the scan over all feeders, so the loop ends only after
        // a full pass finds neither pV nor pH inside any box.
        while(bDone)
        {
          bDone = false;
          foreach (ElementId id in infoDevice.GetIdList("Link_FeederDownstream"))
          {
            FamilyInstance fiFeeder = doc.GetElement(id) as FamilyInstance;
            if (fiFeeder != null)
            {
              DMElementInfo infoFeeder = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeeder);
              // Obstacles are first segments of other circuits; when es is null, every first
              // segment counts.
              if (infoFeeder.GetBool("bOneLineFeeder")
                && infoFeeder.GetBool("IsFirstSegmentFromUpstream")
                && (es == null || infoFeeder.GetId("idCircuit") != es.Id))
              {
                BoundingBoxXYZ box;
                if (!dictBound.TryGetValue(fiFeeder.Id.GetIntValue(), out box))
                {
                  // The feeder's view box is grown to take in the boxes of its dependent tags.
                  box = fiFeeder.get_BoundingBox(viewOneLine);
                  double dMinX, dMinY, dMaxX, dMaxY;
                  if (box != null)
                  {
                    dMinX = box.Min.X;
                    dMinY = box.Min.Y;
                    dMaxX = box.Max.X;
                    dMaxY = box.Max.Y;
                    foreach (ElementId id2 in fiFeeder.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
                    {
                      IndependentTag tag = doc.GetElement(id2) as IndependentTag;
                      if (tag != null)
                      {
                        box = tag.get_BoundingBox(viewOneLine);
                        if (box != null)
                        {
                          dMinX = Math.Min(dMinX, box.Min.X);
                          dMinY = Math.Min(dMinY, box.Min.Y);
                          dMaxX = Math.Max(dMaxX, box.Max.X);
                          dMaxY = Math.Max(dMaxY, box.Max.Y);
                        }
                      }
                    }
                  }
                  else
                  {
                    // Without a view box the obstacle starts as a zero-size box at the feeder's
                    // insertion point, and the margins below still widen it.
                    XYZ point2 = DMUtil.InsertionPoint(fiFeeder as FamilyInstance);
                    dMinX = point2.X;
                    dMinY = point2.Y;
                    dMaxX = point2.X;
                    dMaxY = point2.Y;
                  }
                  DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(doc);
                  // Margin comes from the document's OLD_feeder_offset scaled for the view; a zero
                  // value falls back to 0.3 scaled.
                  double dMargin = DMUtil.Dimscale(viewOneLine, infoDoc.GetDouble("OLD_feeder_offset"));
                  if (dMargin == 0)
                  {
                    dMargin = DMUtil.Dimscale(viewOneLine, 0.3);
                  }
                  // Left/right exits pad the box vertically, and above/below exits pad it
                  // horizontally, which is the direction in which the point gets pushed.
                  if (sUpstreamOutName == Connection_ToRightDown
                    || sUpstreamOutName == Connection_ToRightUp
                    || sUpstreamOutName == Connection_ToRightCentered
                    || sUpstreamOutName == Connection_ToLeftDown
                    || sUpstreamOutName == Connection_ToLeftUp
                    || sUpstreamOutName == Connection_ToLeftCentered)
                  {
                    dMinY = dMinY - dMargin;
                    dMaxY = dMaxY + dMargin;
                  }
                  if (sUpstreamOutName == Connection_ToAboveRight
                    || sUpstreamOutName == Connection_ToAboveLeft
                    || sUpstreamOutName == Connection_ToAboveCentered
                    || sUpstreamOutName == Connection_ToBelowRight
                    || sUpstreamOutName == Connection_ToBelowLeft
                    || sUpstreamOutName == Connection_ToBelowCentered)
                  {
                    dMinX = dMinX - dMargin;
                    dMaxX = dMaxX + dMargin;
                  }
                  XYZ start;
                  XYZ end;
                  if (GetFeederPoints(fiFeeder as FamilyInstance, out start, out end))
                  {
                    // 直行線沿主幹軸重疊
                    if(DMUtil.EqualX(start, end))
                    {
                      if(start.Y < end.Y)
                      {
                        if (sUpstreamOutName == Connection_ToAboveRight
                          || sUpstreamOutName == Connection_ToAboveLeft
                          || sUpstreamOutName == Connection_ToAboveCentered)
                        {
                          dMinY = dMinY - dMargin * 0.10;
                          dMaxY = dMaxY + dMargin * 0.10;
                        }
                      }
                      else
                      {
                        if (sUpstreamOutName == Connection_ToBelowRight
                          || sUpstreamOutName == Connection_ToBelowLeft
                          || sUpstreamOutName == Connection_ToBelowCentered)
                        {
                          dMinY = dMinY - dMargin * 0.10;
                          dMaxY = dMaxY + dMargin * 0.10;
                        }
                      }
                    }
                    // 橫行線沿主幹軸重疊
                    else if(DMUtil.EqualY(start, end))
                    {
                      if (start.X < end.X)
                      {
                        if (sUpstreamOutName == Connection_ToRightDown
                          || sUpstreamOutName == Connection_ToRightUp
                          || sUpstreamOutName == Connection_ToRightCentered)
                        {
                          dMinX = dMinX - dMargin * 0.10;
                          dMaxX = dMaxX + dMargin * 0.10;
                        }
                      }
                      else
                      {
                        if (sUpstreamOutName == Connection_ToLeftDown
                          || sUpstreamOutName == Connection_ToLeftUp
                          || sUpstreamOutName == Connection_ToLeftCentered)
                        {
                          dMinX = dMinX - dMargin * 0.10;
                          dMaxX = dMaxX + dMargin * 0.10;
                        }
                      }
                    }
                  }
                  box = new BoundingBoxXYZ();
                  box.Min = new XYZ(dMinX, dMinY, 0);
                  box.Max = new XYZ(dMaxX, dMaxY, 0);
                  dictBound.Add(fiFeeder.Id.GetIntValue(), box);
                }
                bool bDeviceFound = false;
                // Strict comparisons mean a point lying exactly on a box edge does not count as
                // inside.
                if (pV.X > box.Min.X && pV.X < box.Max.X
                  && pV.Y > box.Min.Y && pV.Y < box.Max.Y)
                {
                  // Down exits push to the box's lower edge and Up exits to its upper edge,
                  // keeping the original X, and pH follows pV.
                  if (sUpstreamOutName == Connection_ToRightDown
                    || sUpstreamOutName == Connection_ToLeftDown)
                  {
                    pV = new XYZ(point.X, box.Min.Y, 0);
                    pH = pV;
                  }
                  else if (sUpstreamOutName == Connection_ToRightUp
                    || sUpstreamOutName == Connection_ToLeftUp)
                  {
                    pV = new XYZ(point.X, box.Max.Y, 0);
                    pH = pV;
                  }
                  else if (sUpstreamOutName == Connection_ToRightCentered
                    || sUpstreamOutName == Connection_ToLeftCentered)
                  {
                      // For centered left/right exits, pV goes below the box while pH is handled
                      // separately below and goes above it, giving two candidates.
                      pV = new XYZ(point.X, box.Min.Y, 0);
                  }
                  else if (sUpstreamOutName == Connection_ToAboveRight
                    || sUpstreamOutName == Connection_ToBelowRight)
                  {
                    pV = new XYZ(box.Max.X, point.Y, 0);
                    pH = pV;
                  }
                  else if (sUpstreamOutName == Connection_ToAboveLeft
                    || sUpstreamOutName == Connection_ToBelowLeft)
                  {
                    pV = new XYZ(box.Min.X, point.Y, 0);
                    pH = pV;
                  }
                  else
                  {
                    // Remaining names, including the above/below centered ones, push pV to the
                    // box's left edge; pH is then pushed to the right edge below.
                    pV = new XYZ(box.Min.X, point.Y, 0);
                  }
                  bDone = true;
                  bDeviceFound = true;
                }
                if (pH.X > box.Min.X && pH.X < box.Max.X
                  && pH.Y > box.Min.Y && pH.Y < box.Max.Y)
                {
                  if (sUpstreamOutName == Connection_ToRightCentered
                    || sUpstreamOutName == Connection_ToLeftCentered)
                  {
                    pH = new XYZ(point.X, box.Max.Y, 0);
                    bDone = true;
                    bDeviceFound = true;
                  }
                  else if (sUpstreamOutName == Connection_ToAboveCentered
                    || sUpstreamOutName == Connection_ToBelowCentered)
                  {
                    pH = new XYZ(box.Max.X, point.Y, 0);
                    bDone = true;
                    bDeviceFound = true;
                  }
                }
                // Restart the scan because the moved point may now lie inside a box already
                // checked.
                if (bDeviceFound)
                {
                  break;
                }
              }
            }
          }
        }
        // Keeps whichever of pV and pH is nearer pEnd; when both are equally near within 0.01, the
        // one nearer the pre-adjustment point wins.
        if (pEnd.DistanceTo(pV).Eq(pEnd.DistanceTo(pH), 0.01))
        {
          if (pReturnPoint.DistanceTo(pV) < pReturnPoint.DistanceTo(pH))
          {
            pReturnPoint = pV;
          }
          else
          {
            pReturnPoint = pH;
          }
        }
        else
        {
          if (pEnd.DistanceTo(pV) < pEnd.DistanceTo(pH))
          {
            pReturnPoint = pV;
          }
          else
          {
            pReturnPoint = pH;
          }
        }
      }

      return pReturnPoint;
    }

    // 依主座標比較（bDescending 為 true 時反向），相等時依次座標升序，再相等時依 ElementId 升序
    private static int CompareCoordThenId(double dPrimaryLeft, double dPrimaryRight, bool bDescending,
      double dSecondaryLeft, double dSecondaryRight,
      ElementId idLeft, ElementId idRight)
    {
      // Descending order is obtained by swapping the operands instead of negating the result.
      int nCmp = bDescending ? dPrimaryRight.CompareTo(dPrimaryLeft) : dPrimaryLeft.CompareTo(dPrimaryRight);
      if (nCmp != 0) return nCmp;
      nCmp = dSecondaryLeft.CompareTo(dSecondaryRight);
      if (nCmp != 0) return nCmp;
      return CompareIdOnly(idLeft, idRight);
    }

    /// <summary>
    /// Same ordering without a secondary coordinate: first the primary value, then ElementId.
    /// </summary>
    private static int CompareCoordThenId(double dPrimaryLeft, double dPrimaryRight, bool bDescending,
      ElementId idLeft, ElementId idRight)
    {
      int nCmp = bDescending ? dPrimaryRight.CompareTo(dPrimaryLeft) : dPrimaryLeft.CompareTo(dPrimaryRight);
      if (nCmp != 0) return nCmp;
      return CompareIdOnly(idLeft, idRight);
    }

    private static int CompareIdOnly(ElementId idLeft, ElementId idRight)
    {
      // A null id maps to long.MinValue, so entries without a circuit id sort before all others.
      long nLeft = idLeft == null ? long.MinValue : idLeft.GetIdValue();
      long nRight = idRight == null ? long.MinValue : idRight.GetIdValue();
      return nLeft.CompareTo(nRight);
    }

    /// <summary>
    /// Returns an empty list for a null or invalid panel; otherwise it returns one entry per drawn
    /// first segment that has readable endpoints.
    /// </summary>
    public static List<CircuitFeederOrderInfo> GetCircuitFeederOrder(FamilyInstance panelOneLine, View viewOneLine)
    {
      List<CircuitFeederOrderInfo> listResult = new List<CircuitFeederOrderInfo>();
      if (panelOneLine == null || !panelOneLine.IsValidObject)
        return listResult;

      Document doc = panelOneLine.Document;
      DMElementInfo infoDevice = ElementInfo.GetOneLineInstanceDeviceInfo(panelOneLine);
      // These flags are overwritten for each feeder, so the orientation of the last accepted
      // feeder decides the sort order for the whole list.
      bool bFeederSortByY = true;
      bool bFeederSortAscending = true;
      foreach (ElementId idFeeder in infoDevice.GetIdList("Link_FeederDownstream"))
      {
        FamilyInstance fiFeeder = doc.GetElement(idFeeder) as FamilyInstance;
        if (fiFeeder == null)
          continue;
        DMElementInfo infoFeeder = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeeder);
        if (!infoFeeder.GetBool("bOneLineFeeder") || !infoFeeder.GetBool("IsFirstSegmentFromUpstream"))
          continue;

        ElementId idCircuit = infoFeeder.GetId("idCircuit");
        XYZ ptA, ptB;
        if (!GetFeederPoints(fiFeeder, out ptA, out ptB))
          continue;

        // 方向由幾何決定
        double deltaX = Math.Abs(ptB.X - ptA.X);
        double deltaY = Math.Abs(ptB.Y - ptA.Y);
        // Equal spans, including a zero-length segment, count as horizontal.
        if (deltaX >= deltaY)
        {
          // 水平段：依 start.Y 降序，相同時依 start.X 升序
          bFeederSortByY = true;
          bFeederSortAscending = false;
        }
        else
        {
          // 垂直段：依 start.X 升序，相同時依 start.Y 升序
          bFeederSortByY = false;
          bFeederSortAscending = true;
        }

        // 以較靠近上游配電箱的端點為 feeder start
        XYZ pUpstreamOut = DMUtil.InsertionPoint(panelOneLine);
        // The endpoint nearer the panel's insertion point becomes the start; on a tie ptB is
        // chosen.
        XYZ pFeederStart = ptA.DistanceTo(pUpstreamOut) < ptB.DistanceTo(pUpstreamOut) ? ptA : ptB;
        XYZ pFeederEnd = pFeederStart == ptA ? ptB : ptA;
        double dSortPos = bFeederSortByY ? pFeederStart.Y : pFeederStart.X;

        // 填入第一段終端用電點，供 IsFirstDeviceOrder 使用
        FamilyInstance fiFirstDevice = null;
        XYZ pFirstDevice = null;
        // The first device is left null when Link_Downstream is missing or invalid, or does not
        // resolve to a FamilyInstance.
        ElementId idDown = infoFeeder.GetId("Link_Downstream");
        if (idDown != null && idDown != ElementId.InvalidElementId)
        {
          fiFirstDevice = doc.GetElement(idDown) as FamilyInstance;
          if (fiFirstDevice != null)
          {
            pFirstDevice = DMUtil.InsertionPoint(fiFirstDevice);
          }
        }

        listResult.Add(new CircuitFeederOrderInfo(idCircuit, fiFeeder, fiFirstDevice, pFeederStart, pFeederEnd, pFirstDevice, dSortPos));
      }

      // Horizontal feeders order by start Y descending, then X ascending; vertical ones by start X
      // ascending, then Y ascending, and the circuit id is the last tie-break. For example, starts
      // (0,5) and (0,8) on horizontal feeders give (0,8) first.
      listResult.Sort((a, b) => CompareCoordThenId(a.sortPosition, b.sortPosition, !bFeederSortAscending,
        bFeederSortByY ? a.pFeederStart.X : a.pFeederStart.Y,
        bFeederSortByY ? b.pFeederStart.X : b.pFeederStart.Y,
        a.idCircuit, b.idCircuit));

      return listResult;
    }

    public static List<CircuitFeederOrderInfo> GetCircuitFirstDeviceOrder(FamilyInstance panelOneLine, View viewOneLine)
    {
      List<CircuitFeederOrderInfo> listResult = GetCircuitFeederOrder(panelOneLine, viewOneLine);

      // 僅保留可辨識出第一終端用電點者
      listResult.RemoveAll(info => info.fiFirstDevice == null || info.pFirstDevice == null);
      if (listResult.Count == 0)
        return listResult;

      // Orientation is read from the first remaining entry, which is the first after the feeder
      // sort.
      CircuitFeederOrderInfo info0 = listResult[0];
      double deltaX = Math.Abs(info0.pFeederEnd.X - info0.pFeederStart.X);
      double deltaY = Math.Abs(info0.pFeederEnd.Y - info0.pFeederStart.Y);
      bool bFeederSortByY = deltaX >= deltaY;
      foreach (CircuitFeederOrderInfo info in listResult)
      {
        // Overwrites sortPosition on the shared entry objects with the device coordinate on the
        // sort axis.
        info.sortPosition = bFeederSortByY ? info.pFirstDevice.Y : info.pFirstDevice.X;
      }

      // Passing bFeederSortByY as bDescending makes horizontal feeders sort device Y descending,
      // then X ascending, and vertical ones device X ascending, then Y ascending.
      listResult.Sort((a, b) => CompareCoordThenId(a.sortPosition, b.sortPosition, bFeederSortByY,
        bFeederSortByY ? a.pFirstDevice.X : a.pFirstDevice.Y,
        bFeederSortByY ? b.pFirstDevice.X : b.pFirstDevice.Y,
        a.idCircuit, b.idCircuit));

      return listResult;
    }

    // 迴路在指定單線圖 View 上的第一個非配電箱終端裝置
    private static FamilyInstance FirstDeviceOnView(ElectricalSystem circuit, View viewOneLine)
    {
      if (circuit == null || !circuit.IsValidObject || viewOneLine == null)
        return null;
      Document doc = circuit.Document;
      DMElementInfo infoCircuit = ElementInfo.GetCircuitInfo(circuit);
      // Walks the circuit's FirstDevice ids in stored order and returns the first valid instance
      // that is owned by this view and whose model is not a panel; it returns null if none
      // qualifies.
      foreach (ElementId id in infoCircuit.GetIdList("FirstDevice"))
      {
        FamilyInstance fi = doc.GetElement(id) as FamilyInstance;
        if (fi == null || !fi.IsValidObject)
          continue;
        if (fi.OwnerViewId != viewOneLine.Id)
          continue;
        if (DistributionEquipment.IsPanel(OneLineDiagram.DeviceModelFromOneLine(fi)))
          continue;
        return fi;
      }
      return null;
    }
  }
}
