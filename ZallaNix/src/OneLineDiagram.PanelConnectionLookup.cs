/*
 * Turns the connection points defined in a panel family into absolute model points for the
 * one-line diagram, and caches them per panel. GetPanelConnectionInfo reads a family extract and
 * offsets its downstream, upstream and branch circuit points from the panel's insertion point. It
 * also derives bar connections from pairs of named upstream points. Standard, top-lug and
 * bottom-lug variants are built together and stored in the shared PanelConnectionCache under the
 * panel's element id. The electrical system's feeder connection type then picks which variant is
 * returned. GetDefaultFeederStart is a shorter overload that forwards to a longer form of itself.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Gets the connection info of the panel family in absolute XYZ coordinates, for the feeder connection type of the system
        /// </summary>
        public static PanelConnectionInfo GetPanelConnectionInfo(FamilyInstance fiPanel, ElectricalSystem es, bool useCache = true)
        {
            // The feeder type is read up front but only chooses among the three variants at the
            // end; it never changes what gets built or cached.
            int iFeederConnectionType = DistributionEquipment.GetFeederConnectionType(es);
            // Holds the standard, top-lug and bottom-lug variants in that order; the same slots
            // are picked by the switch at the end.
            Tuple<PanelConnectionInfo, PanelConnectionInfo, PanelConnectionInfo> tuplePanelConnections;

            // The conditions short-circuit, so with useCache false or no cache the lookup is
            // skipped and everything is rebuilt. On a hit the stored tuple is used as is, keyed by
            // the element id's integer value, without rereading the family.
            if (!useCache || PanelConnectionCache == null || !PanelConnectionCache.TryGetValue(fiPanel.Id.GetIntValue(), out tuplePanelConnections))
            {
                // All three variants are built in one pass so a single cache entry can serve every
                // feeder connection type.
                PanelConnectionInfo Connections = new PanelConnectionInfo();
                PanelConnectionInfo ConnectionsTop = new PanelConnectionInfo();
                PanelConnectionInfo ConnectionsBottom = new PanelConnectionInfo();

                Connections.pInsertion = ZallaNix.DMUtil.InsertionPoint(fiPanel);
                ConnectionsTop.pInsertion = ZallaNix.DMUtil.InsertionPoint(fiPanel);
                ConnectionsBottom.pInsertion = ZallaNix.DMUtil.InsertionPoint(fiPanel);

                // The extract supplies the family-relative offsets that every loop below turns
                // into absolute points.
                var panelExtract = GetOrBuildPanelConnectionFamilyExtract(fiPanel);

                // pAdjust is the insertion point minus the extract origin. With insertion (10,5,0)
                // and origin (1,1,0), an offset of (2,0,0) lands at (11,4,0). Revit's XYZ
                // subtraction yields a new point, so pInsertion itself is unchanged. With no
                // origin, offsets are added to the insertion point directly.
                XYZ pAdjust = Connections.pInsertion;
                if (panelExtract.pOrigin != null)
                    pAdjust -= panelExtract.pOrigin;

                foreach (var kvp in panelExtract.downstreamConnectionsByNumber)
                {
                    var iCircuitNumber = kvp.Key;
                    var bb = kvp.Value;

                    DownstreamConnectionInfo DownstreamConnection = new DownstreamConnectionInfo();
                    // This value is overwritten two lines down by the component's own name, so the
                    // stored name always comes from the extract.
                    DownstreamConnection.sDownstreamInName = ZallaNix.OneLineDiagram.Connection_FromLeft;
                    DownstreamConnection.pEnd = pAdjust + bb.Point;
                    DownstreamConnection.sDownstreamInName = bb.Name;
                    // The second constant of each direction is folded into its base constant, so
                    // callers only have to match the four base names. Any other name is kept as it
                    // came.
                    if (DownstreamConnection.sDownstreamInName == ZallaNix.OneLineDiagram.Connection_FromAbove2)
                        DownstreamConnection.sDownstreamInName = ZallaNix.OneLineDiagram.Connection_FromAbove;
                    else if (DownstreamConnection.sDownstreamInName == ZallaNix.OneLineDiagram.Connection_FromBelow2)
                        DownstreamConnection.sDownstreamInName = ZallaNix.OneLineDiagram.Connection_FromBelow;
                    else if (DownstreamConnection.sDownstreamInName == ZallaNix.OneLineDiagram.Connection_FromLeft2)
                        DownstreamConnection.sDownstreamInName = ZallaNix.OneLineDiagram.Connection_FromLeft;
                    else if (DownstreamConnection.sDownstreamInName == ZallaNix.OneLineDiagram.Connection_FromRight2)
                        DownstreamConnection.sDownstreamInName = ZallaNix.OneLineDiagram.Connection_FromRight;

                    // Entries are keyed by the circuit numbers carried over from the extract's
                    // keys.
                    Connections.DownstreamConnections.Add(iCircuitNumber, DownstreamConnection);
                }

                // These slots remember which component carries each bar-end name, one set per
                // variant. A slot left null suppresses any bar that needs it. The standard set
                // runs from the unnumbered slot to 7, while the lug sets run 1 to 8, so the same
                // direction has different indices across sets.
                ZallaNix.OneLineDiagram.NamedPoint UBarUpstreamLine = null;
                ZallaNix.OneLineDiagram.NamedPoint UBarUpstreamLine1 = null;
                ZallaNix.OneLineDiagram.NamedPoint UBarUpstreamLine2 = null;
                ZallaNix.OneLineDiagram.NamedPoint UBarUpstreamLine3 = null;
                ZallaNix.OneLineDiagram.NamedPoint UBarUpstreamLine4 = null;
                ZallaNix.OneLineDiagram.NamedPoint UBarUpstreamLine5 = null;
                ZallaNix.OneLineDiagram.NamedPoint UBarUpstreamLine6 = null;
                ZallaNix.OneLineDiagram.NamedPoint UBarUpstreamLine7 = null;
                ZallaNix.OneLineDiagram.NamedPoint UBarUpstreamTopLine1 = null;
                ZallaNix.OneLineDiagram.NamedPoint UBarUpstreamTopLine2 = null;
                ZallaNix.OneLineDiagram.NamedPoint UBarUpstreamTopLine3 = null;
                ZallaNix.OneLineDiagram.NamedPoint UBarUpstreamTopLine4 = null;
                ZallaNix.OneLineDiagram.NamedPoint UBarUpstreamTopLine5 = null;
                ZallaNix.OneLineDiagram.NamedPoint UBarUpstreamTopLine6 = null;
                ZallaNix.OneLineDiagram.NamedPoint UBarUpstreamTopLine7 = null;
                ZallaNix.OneLineDiagram.NamedPoint UBarUpstreamTopLine8 = null;
                ZallaNix.OneLineDiagram.NamedPoint UBarUpstreamBottomLine1 = null;
                ZallaNix.OneLineDiagram.NamedPoint UBarUpstreamBottomLine2 = null;
                ZallaNix.OneLineDiagram.NamedPoint UBarUpstreamBottomLine3 = null;
                ZallaNix.OneLineDiagram.NamedPoint UBarUpstreamBottomLine4 = null;
                ZallaNix.OneLineDiagram.NamedPoint UBarUpstreamBottomLine5 = null;
                ZallaNix.OneLineDiagram.NamedPoint UBarUpstreamBottomLine6 = null;
                ZallaNix.OneLineDiagram.NamedPoint UBarUpstreamBottomLine7 = null;
                ZallaNix.OneLineDiagram.NamedPoint UBarUpstreamBottomLine8 = null;

                foreach (var nBB in panelExtract.topLugsComponents)
                {
                    ZallaNix.OneLineDiagram.UpstreamConnectionInfo UpstreamConnection = new ZallaNix.OneLineDiagram.UpstreamConnectionInfo();
                    UpstreamConnection.sUpstreamOutName = nBB.Name;
                    // Top-lug points are added to the raw insertion point, not to pAdjust, so the
                    // extract origin does not shift them.
                    UpstreamConnection.pUpstreamOutLocation = ConnectionsTop.pInsertion + nBB.Point;
                    ConnectionsTop.UpstreamConnections.Add(UpstreamConnection);

                    // Names map to slots in the order AboveLeft, AboveRight, BelowLeft,
                    // BelowRight, LeftUp, LeftDown, RightUp, RightDown. When two components share
                    // a name the later one wins the slot, though both are already in the upstream
                    // list.
                    if (nBB.Name == ZallaNix.OneLineDiagram.Connection_ToAboveLeft)
                        UBarUpstreamTopLine1 = nBB;
                    else if (nBB.Name == ZallaNix.OneLineDiagram.Connection_ToAboveRight)
                        UBarUpstreamTopLine2 = nBB;
                    else if (nBB.Name == ZallaNix.OneLineDiagram.Connection_ToBelowLeft)
                        UBarUpstreamTopLine3 = nBB;
                    else if (nBB.Name == ZallaNix.OneLineDiagram.Connection_ToBelowRight)
                        UBarUpstreamTopLine4 = nBB;
                    else if (nBB.Name == ZallaNix.OneLineDiagram.Connection_ToLeftUp)
                        UBarUpstreamTopLine5 = nBB;
                    else if (nBB.Name == ZallaNix.OneLineDiagram.Connection_ToLeftDown)
                        UBarUpstreamTopLine6 = nBB;
                    else if (nBB.Name == ZallaNix.OneLineDiagram.Connection_ToRightUp)
                        UBarUpstreamTopLine7 = nBB;
                    else if (nBB.Name == ZallaNix.OneLineDiagram.Connection_ToRightDown)
                        UBarUpstreamTopLine8 = nBB;
                }

                // Mirrors the top-lug loop for the bottom lugs, filling the bottom variant and its
                // own slots.
                foreach (var nBB in panelExtract.bottomLugsComponents)
                {
                    ZallaNix.OneLineDiagram.UpstreamConnectionInfo UpstreamConnection = new ZallaNix.OneLineDiagram.UpstreamConnectionInfo();
                    UpstreamConnection.sUpstreamOutName = nBB.Name;
                    // As with the top lugs, no origin shift is applied here.
                    UpstreamConnection.pUpstreamOutLocation = ConnectionsBottom.pInsertion + nBB.Point;
                    ConnectionsBottom.UpstreamConnections.Add(UpstreamConnection);

                    if (nBB.Name == ZallaNix.OneLineDiagram.Connection_ToAboveLeft)
                        UBarUpstreamBottomLine1 = nBB;
                    else if (nBB.Name == ZallaNix.OneLineDiagram.Connection_ToAboveRight)
                        UBarUpstreamBottomLine2 = nBB;
                    else if (nBB.Name == ZallaNix.OneLineDiagram.Connection_ToBelowLeft)
                        UBarUpstreamBottomLine3 = nBB;
                    else if (nBB.Name == ZallaNix.OneLineDiagram.Connection_ToBelowRight)
                        UBarUpstreamBottomLine4 = nBB;
                    else if (nBB.Name == ZallaNix.OneLineDiagram.Connection_ToLeftUp)
                        UBarUpstreamBottomLine5 = nBB;
                    else if (nBB.Name == ZallaNix.OneLineDiagram.Connection_ToLeftDown)
                        UBarUpstreamBottomLine6 = nBB;
                    else if (nBB.Name == ZallaNix.OneLineDiagram.Connection_ToRightUp)
                        UBarUpstreamBottomLine7 = nBB;
                    else if (nBB.Name == ZallaNix.OneLineDiagram.Connection_ToRightDown)
                        UBarUpstreamBottomLine8 = nBB;
                }

                // Regular components feed the standard variant. If a side has no lugs, they are
                // later copied into that side's variant as well.
                foreach (var nBB in panelExtract.regularComponents)
                {
                    ZallaNix.OneLineDiagram.UpstreamConnectionInfo UpstreamConnection = new ZallaNix.OneLineDiagram.UpstreamConnectionInfo();
                    UpstreamConnection.sUpstreamOutName = nBB.Name;
                    // Unlike the lug loops, these points include the origin shift held in pAdjust.
                    UpstreamConnection.pUpstreamOutLocation = pAdjust + nBB.Point;
                    Connections.UpstreamConnections.Add(UpstreamConnection);

                    if (nBB.Name == ZallaNix.OneLineDiagram.Connection_ToAboveLeft)
                        UBarUpstreamLine = nBB;
                    else if (nBB.Name == ZallaNix.OneLineDiagram.Connection_ToAboveRight)
                        UBarUpstreamLine1 = nBB;
                    else if (nBB.Name == ZallaNix.OneLineDiagram.Connection_ToBelowLeft)
                        UBarUpstreamLine2 = nBB;
                    else if (nBB.Name == ZallaNix.OneLineDiagram.Connection_ToBelowRight)
                        UBarUpstreamLine3 = nBB;
                    else if (nBB.Name == ZallaNix.OneLineDiagram.Connection_ToLeftUp)
                        UBarUpstreamLine4 = nBB;
                    else if (nBB.Name == ZallaNix.OneLineDiagram.Connection_ToLeftDown)
                        UBarUpstreamLine5 = nBB;
                    else if (nBB.Name == ZallaNix.OneLineDiagram.Connection_ToRightUp)
                        UBarUpstreamLine6 = nBB;
                    else if (nBB.Name == ZallaNix.OneLineDiagram.Connection_ToRightDown)
                        UBarUpstreamLine7 = nBB;
                }

                // Branch circuit positions go only to the standard variant; the top and bottom
                // variants never receive them.
                foreach (XYZ pBranchCircuit in panelExtract.branchCircuitPositions)
                {
                    Connections.BranchCircuitConnections.Add(pAdjust + pBranchCircuit);
                }

                // adds bar connections
                if (Connections.UpstreamConnections.Count > 1)
                {
                    // Standard bars are considered only when there are at least two upstream
                    // points, and each bar also needs both of its named endpoints.
                    if (UBarUpstreamLine != null && UBarUpstreamLine1 != null)
                    {
                        XYZ p1 = pAdjust + UBarUpstreamLine.Point;
                        XYZ p2 = pAdjust + UBarUpstreamLine1.Point;
                        // A horizontal bar is made only when the right-named point has a smaller X
                        // than the left-named one, and it is stored smaller X first. Left at X=4
                        // and right at X=1 give p1 at X=1 and p2 at X=4. Equal X, or right at X=6,
                        // leaves ToAbove unset.
                        if (p2.X < p1.X)
                        {
                            Connections.ToAbove = new ZallaNix.OneLineDiagram.BarConnection();
                            Connections.ToAbove.p1 = p2;
                            Connections.ToAbove.p2 = p1;
                        }
                    }

                    // Same rule as ToAbove for the below pair: a bar only when the right-named
                    // point lies at lower X, stored lower X first.
                    if (UBarUpstreamLine2 != null && UBarUpstreamLine3 != null)
                    {
                        XYZ p1 = pAdjust + UBarUpstreamLine2.Point;
                        XYZ p2 = pAdjust + UBarUpstreamLine3.Point;
                        if (p2.X < p1.X)
                        {
                            Connections.ToBelow = new ZallaNix.OneLineDiagram.BarConnection();
                            Connections.ToBelow.p1 = p2;
                            Connections.ToBelow.p2 = p1;
                        }
                    }

                    // Vertical bars take the Down point as p1 and the Up point as p2, and exist
                    // only when the Up point has the smaller Y. LeftDown at Y=3 and LeftUp at Y=1
                    // give a bar from Y=3 to Y=1, so p1 holds the larger Y.
                    if (UBarUpstreamLine4 != null && UBarUpstreamLine5 != null)
                    {
                        XYZ p1 = pAdjust + UBarUpstreamLine5.Point;
                        XYZ p2 = pAdjust + UBarUpstreamLine4.Point;
                        if (p2.Y < p1.Y)
                        {
                            Connections.ToLeft = new ZallaNix.OneLineDiagram.BarConnection();
                            Connections.ToLeft.p1 = p1;
                            Connections.ToLeft.p2 = p2;
                        }
                    }
                    // Same rule for the right side: RightDown is p1 and RightUp is p2, made only
                    // when RightUp's Y is smaller.
                    if (UBarUpstreamLine6 != null && UBarUpstreamLine7 != null)
                    {
                        XYZ p1 = pAdjust + UBarUpstreamLine7.Point;
                        XYZ p2 = pAdjust + UBarUpstreamLine6.Point;
                        if (p2.Y < p1.Y)
                        {
                            Connections.ToRight = new ZallaNix.OneLineDiagram.BarConnection();
                            Connections.ToRight.p1 = p1;
                            Connections.ToRight.p2 = p2;
                        }
                    }
                }

                // adds bar connections
                if (ConnectionsTop.UpstreamConnections.Count == 0)
                {
                    // With no top lugs, the top variant falls back to the standard upstream points
                    // and bars, but only when there are at least two of them. With one or none it
                    // stays empty and its bars stay unset.
                    if (Connections.UpstreamConnections.Count > 1)
                    {
                        // for backward compatibility, top upstream connection uses standard upstream
                        ConnectionsTop.UpstreamConnections.AddRange(Connections.UpstreamConnections);
                        // Bars are taken from the standard variant as they stand, including any
                        // that were never set.
                        ConnectionsTop.ToAbove = Connections.ToAbove;
                        ConnectionsTop.ToBelow = Connections.ToBelow;
                        ConnectionsTop.ToLeft = Connections.ToLeft;
                        ConnectionsTop.ToRight = Connections.ToRight;
                    }
                }
                else
                {
                    // otherwise adds bar connections
                    if (UBarUpstreamTopLine1 != null && UBarUpstreamTopLine2 != null)
                    {
                        // Top-lug bars follow the same ordering rules as the standard ones, but
                        // use the raw insertion point and skip the at-least-two check.
                        XYZ p1 = ConnectionsTop.pInsertion + UBarUpstreamTopLine1.Point;
                        XYZ p2 = ConnectionsTop.pInsertion + UBarUpstreamTopLine2.Point;
                        if (p2.X < p1.X)
                        {
                            ConnectionsTop.ToAbove = new ZallaNix.OneLineDiagram.BarConnection();
                            ConnectionsTop.ToAbove.p1 = p2;
                            ConnectionsTop.ToAbove.p2 = p1;
                        }
                    }

                    if (UBarUpstreamTopLine3 != null && UBarUpstreamTopLine4 != null)
                    {
                        XYZ p1 = ConnectionsTop.pInsertion + UBarUpstreamTopLine3.Point;
                        XYZ p2 = ConnectionsTop.pInsertion + UBarUpstreamTopLine4.Point;
                        if (p2.X < p1.X)
                        {
                            ConnectionsTop.ToBelow = new ZallaNix.OneLineDiagram.BarConnection();
                            ConnectionsTop.ToBelow.p1 = p2;
                            ConnectionsTop.ToBelow.p2 = p1;
                        }
                    }

                    if (UBarUpstreamTopLine5 != null && UBarUpstreamTopLine6 != null)
                    {
                        XYZ p1 = ConnectionsTop.pInsertion + UBarUpstreamTopLine6.Point;
                        XYZ p2 = ConnectionsTop.pInsertion + UBarUpstreamTopLine5.Point;
                        if (p2.Y < p1.Y)
                        {
                            ConnectionsTop.ToLeft = new ZallaNix.OneLineDiagram.BarConnection();
                            ConnectionsTop.ToLeft.p1 = p1;
                            ConnectionsTop.ToLeft.p2 = p2;
                        }
                    }
                    if (UBarUpstreamTopLine7 != null && UBarUpstreamTopLine8 != null)
                    {
                        XYZ p1 = ConnectionsTop.pInsertion + UBarUpstreamTopLine8.Point;
                        XYZ p2 = ConnectionsTop.pInsertion + UBarUpstreamTopLine7.Point;
                        if (p2.Y < p1.Y)
                        {
                            ConnectionsTop.ToRight = new ZallaNix.OneLineDiagram.BarConnection();
                            ConnectionsTop.ToRight.p1 = p1;
                            ConnectionsTop.ToRight.p2 = p2;
                        }
                    }
                }

                // adds bar connections
                if (ConnectionsBottom.UpstreamConnections.Count == 0)
                {
                    // The bottom fallback follows the same rule as the top one, copying the
                    // standard points only when there are at least two.
                    if (Connections.UpstreamConnections.Count > 1)
                    {
                        // for backward compatibility, bottom upstream connection uses standard upstream
                        ConnectionsBottom.UpstreamConnections.AddRange(Connections.UpstreamConnections);
                        ConnectionsBottom.ToAbove = Connections.ToAbove;
                        ConnectionsBottom.ToBelow = Connections.ToBelow;
                        ConnectionsBottom.ToLeft = Connections.ToLeft;
                        ConnectionsBottom.ToRight = Connections.ToRight;
                    }
                }
                else
                {
                    // Bottom-lug bars repeat the top-lug rules on the bottom slots, again measured
                    // from the raw insertion point.
                    if (UBarUpstreamBottomLine1 != null && UBarUpstreamBottomLine2 != null)
                    {
                        XYZ p1 = ConnectionsBottom.pInsertion + UBarUpstreamBottomLine1.Point;
                        XYZ p2 = ConnectionsBottom.pInsertion + UBarUpstreamBottomLine2.Point;
                        if (p2.X < p1.X)
                        {
                            ConnectionsBottom.ToAbove = new ZallaNix.OneLineDiagram.BarConnection();
                            ConnectionsBottom.ToAbove.p1 = p2;
                            ConnectionsBottom.ToAbove.p2 = p1;
                        }
                    }

                    if (UBarUpstreamBottomLine3 != null && UBarUpstreamBottomLine4 != null)
                    {
                        XYZ p1 = ConnectionsBottom.pInsertion + UBarUpstreamBottomLine3.Point;
                        XYZ p2 = ConnectionsBottom.pInsertion + UBarUpstreamBottomLine4.Point;
                        if (p2.X < p1.X)
                        {
                            ConnectionsBottom.ToBelow = new ZallaNix.OneLineDiagram.BarConnection();
                            ConnectionsBottom.ToBelow.p1 = p2;
                            ConnectionsBottom.ToBelow.p2 = p1;
                        }
                    }

                    if (UBarUpstreamBottomLine5 != null && UBarUpstreamBottomLine6 != null)
                    {
                        XYZ p1 = ConnectionsBottom.pInsertion + UBarUpstreamBottomLine6.Point;
                        XYZ p2 = ConnectionsBottom.pInsertion + UBarUpstreamBottomLine5.Point;
                        if (p2.Y < p1.Y)
                        {
                            ConnectionsBottom.ToLeft = new ZallaNix.OneLineDiagram.BarConnection();
                            ConnectionsBottom.ToLeft.p1 = p1;
                            ConnectionsBottom.ToLeft.p2 = p2;
                        }
                    }
                    if (UBarUpstreamBottomLine7 != null && UBarUpstreamBottomLine8 != null)
                    {
                        XYZ p1 = ConnectionsBottom.pInsertion + UBarUpstreamBottomLine8.Point;
                        XYZ p2 = ConnectionsBottom.pInsertion + UBarUpstreamBottomLine7.Point;
                        if (p2.Y < p1.Y)
                        {
                            ConnectionsBottom.ToRight = new ZallaNix.OneLineDiagram.BarConnection();
                            ConnectionsBottom.ToRight.p1 = p1;
                            ConnectionsBottom.ToRight.p2 = p2;
                        }
                    }

                }

                // Item1 is the standard variant, Item2 the top-lug variant and Item3 the
                // bottom-lug variant.
                tuplePanelConnections = new Tuple<PanelConnectionInfo, PanelConnectionInfo, PanelConnectionInfo>(Connections, ConnectionsTop, ConnectionsBottom);

                // With useCache false, the fresh result is returned without touching the cache, so
                // an existing entry for the panel is neither read nor replaced. The single &
                // evaluates both operands, which has no side effect here.
                if (PanelConnectionCache != null & useCache)
                {
                    // Removing first lets Add store the new tuple even when an entry for this id
                    // is already present.
                    if (PanelConnectionCache.ContainsKey(fiPanel.Id.GetIntValue()))
                        PanelConnectionCache.Remove(fiPanel.Id.GetIntValue());
                    PanelConnectionCache.Add(fiPanel.Id.GetIntValue(), tuplePanelConnections);
                }
            }

            // Feeder type 2 selects the top-lug variant and 3 the bottom-lug variant. Any other
            // value, including unexpected ones, falls through to the standard variant.
            if (iFeederConnectionType == 2)
                return tuplePanelConnections.Item2;
            else if (iFeederConnectionType == 3)
                return tuplePanelConnections.Item3;
            else
                return tuplePanelConnections.Item1;
        }




        /// <summary>
        /// Convenience overload that forwards its arguments to the longer GetDefaultFeederStart,
        /// passing null as the second argument and discarding the upstream connection name that
        /// overload reports.
        /// </summary>
        public static XYZ GetDefaultFeederStart(FamilyInstance panelUpstream, FamilyInstance deviceDownstream, XYZ pEnd, View viewOneLine, bool bRiser, bool favorToAbove, bool favorToRight)
        {
            string sUpstreamConnectionUsed;
            return ZallaNix.OneLineDiagram.GetDefaultFeederStart(panelUpstream, null, deviceDownstream, pEnd, viewOneLine, bRiser, favorToAbove, favorToRight, out sUpstreamConnectionUsed);
        }
    }
}
