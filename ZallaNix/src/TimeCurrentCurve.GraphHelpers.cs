/*
 * Helpers for a selective coordination time-current graph drawn in a Revit view. They collect the
 * elements whose edit state matters, explain why one cannot be edited, spread fault-current text
 * labels so they do not overlap, draw leader lines to those labels, and convert between
 * current/time values and log-log graph coordinates. The coordinate helpers read shared static
 * state (pInsertion, dScale, dMaxTime), which must be set before they are called.
 * DrawFaultLineLeaders reads each note's current bounding box and alignment, and
 * ArrangeFaultLabels may have changed both. The two label methods create and delete document
 * elements, so they need an open transaction.
 */
#region Namespaces
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Media3D;

using System.IO;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;

#endregion Namespaces

namespace ZallaNix
{
    public partial class TimeCurrentCurve : IDisposable
    {
        /// <summary>
        /// Returns the project's settings storage element, when there is one, followed by the
        /// family instance of every breaker entry typed Utility or Equipment. Each element id
        /// appears at most once; entries of any other equipment type are skipped.
        /// </summary>
        static List<Element> GraphStorageElements(Document doc, List<SCGInfo> breakerList)
        {
            List<Element> esList = new List<Element>();

            Element esSettings = ElementInfo.GetDocumentDataStorage(doc);

            if(esSettings != null)
            {
                esList.Add(esSettings);
            }

            foreach (SCGInfo scgInfo in breakerList)
            {
                switch (scgInfo.TimeCurrentCurveInfo.eType)
                {
                    case TCCInfo.EquipmentType.Utility:
                    case TCCInfo.EquipmentType.Equipment:
                    {
                        // The as-cast yields null when the id resolves to nothing or to a
                        // non-FamilyInstance element, and the next check drops that entry.
                        FamilyInstance fi = doc.GetElement(scgInfo.Id) as FamilyInstance;

                        if(fi != null && !esList.Any(e => e.Id == fi.Id))
                        {
                            esList.Add(fi);
                        }
                    }
                        break;
                }
            }

            return esList;
        }

        /// <summary>
        /// Grouped membership is checked first; any other element is assumed to be blocked by
        /// worksharing ownership. The action text completes the sentence "before the selective
        /// coordination graph can be {0}".
        /// </summary>
        static void ReportNotEditable(Document doc, Element e, string action)
        {
            if(e.IsInGroup())
            {
                DMUtil.MessageBox(
                    String.Format("{0} is grouped with other elements.",
                        e.Name),
                    String.Format("It has to be ungrouped before the selective coordination graph can be {0}.",
                        action));
            }
            else
            {
                string owner = "";

                // The owner lookup is best effort: any exception leaves owner empty, and the
                // message then simply omits the Owner line.
                try
                {
                    owner = WorksharingUtils.GetWorksharingTooltipInfo(doc, e.Id).Owner;
                }
                catch { }

                string more = (string.IsNullOrEmpty(owner) ? "" : "\n\nOwner: " + owner) +
                    "\n\nAsk them to synchronize and relinquish, then run the command again.";

                // The settings storage element gets its own wording because the message names the
                // project settings rather than e.Name.
                Element esSettings = ElementInfo.GetDocumentDataStorage(doc);
                if(esSettings != null && e.Id == esSettings.Id)
                {
                    DMUtil.MessageBox(
                        String.Format("The project's DorleRa settings are owned by another user."),
                        String.Format("They have to be borrowed before the selective coordination graph can be {0}.{1}",
                            action, more));
                }
                else
                DMUtil.MessageBox(
                    String.Format("{0} is owned by another user.",
                        e.Name),
                    String.Format("It has to be borrowed before the selective coordination graph can be {0}.{1}",
                        action, more));
            }
        }

        /// <summary>
        /// Runs two passes over labels ordered along the X axis. Pass one moves clashing labels
        /// sideways off their fault line. Pass two lifts labels that still overlap their neighbour
        /// up to the neighbour's top and raises yTop to match. faultObjList is emptied, then
        /// replaced by a new list holding the first half in the given order followed by the second
        /// half reversed.
        /// </summary>
        static void ArrangeFaultLabels(ref List<FaultLabel> faultObjList, double dTextHeight, ref double yTop, View view)
        {
            Document doc = view.Document;
            // Regenerate first so that bounding boxes of notes created earlier in the transaction
            // reflect their real extents.
            doc.Regenerate();

            List<FaultLabel> objList2 = new List<FaultLabel>();

            int i = 0;
            int count = faultObjList.Count;
            FaultLabel tn = null;
            FaultLabel tn0 = null;
            FaultLabel tn2 = null;

            while (faultObjList.Count > 0)
            {
                tn0 = faultObjList.First();
                if (faultObjList.Count > 1)
                {
                    tn = faultObjList.ElementAt(1);
                }
                else
                {
                    tn = null;
                }
                faultObjList.RemoveAt(0);

                BoundingBoxXYZ bb = DMUtil.BoundingBoxNotNull(tn0.Text, view);

                // The first half of the labels is tested against the next label's fault line and
                // the previous label's box. For example, with count 5, the limit is 2.5, so i = 0,
                // 1 and 2 use this branch and i = 3 and 4 use the mirrored one.
                if (i < count * 0.5)
                {
                    // With exactly two labels, the next label's text box is also checked, not just
                    // its fault line, so the pair cannot touch.
                    if ((tn != null && (bb.Min.X < tn.FaultLineStart.X + dTextHeight || ((count == 2) && bb.Min.X < DMUtil.BoundingBoxNotNull(tn.Text, view).Max.X + dTextHeight))) ||
                        (tn2 != null && (bb.Max.X > DMUtil.BoundingBoxNotNull(tn2.Text, view).Min.X - dTextHeight || bb.Max.X > tn2.FaultLineStart.X - dTextHeight)))
                    {
                        // The clashing label is re-anchored left-aligned, three text heights to
                        // the right of its fault line, at its original height.
                        XYZ ptInsertion = new XYZ(tn0.FaultLineStart.X + dTextHeight * 3, tn0.TextPosition.Y, 0);

                        TextNoteOptions tnOpt = new TextNoteOptions(tn0.Text.TextNoteType.Id);
                        tnOpt.HorizontalAlignment = HorizontalTextAlignment.Left;
                        tnOpt.VerticalAlignment = VerticalTextAlignment.Middle;
                        tnOpt.Rotation = 0;

                        TextNote newText = TextNote.Create(doc, view.Id, ptInsertion, tn0.Text.Text, tnOpt);
                        DMUtil.MarkEditable(newText);

                        // Alignment is set through TextNoteOptions at creation, so the old note is
                        // replaced. The FaultLabel is rebuilt around the new note so that later
                        // comparisons and the leaders use it.
                        doc.Delete(tn0.Text.Id);

                        tn0 = new FaultLabel(newText, ptInsertion, tn0.FaultLineStart);
                        doc.Regenerate();
                    }
                }
                else
                {
                    BoundingBoxXYZ bb2 = null;
                    if (tn != null)
                    {
                        bb2 = DMUtil.BoundingBoxNotNull(tn.Text, view);
                    }

                    // bb2 is dereferenced only behind the tn != null test, which is the same
                    // condition under which it was assigned.
                    if ((tn2 != null && bb.Max.X > tn2.FaultLineStart.X - dTextHeight) || ((tn != null) && (bb.Min.X < bb2.Max.X + dTextHeight || bb.Min.X < tn.FaultLineStart.X + dTextHeight)))
                    {

                        // Mirror of the first-half move: the label is centered three text heights
                        // to the left of its fault line.
                        XYZ ptInsertion = new XYZ(tn0.FaultLineStart.X - dTextHeight * 3, tn0.TextPosition.Y, 0);

                        TextNoteOptions tnOpt = new TextNoteOptions(tn0.Text.TextNoteType.Id);
                        tnOpt.HorizontalAlignment = HorizontalTextAlignment.Center;
                        tnOpt.VerticalAlignment = VerticalTextAlignment.Middle;
                        tnOpt.Rotation = 0;

                        TextNote newText = TextNote.Create(doc, view.Id, ptInsertion, tn0.Text.Text, tnOpt);
                        DMUtil.MarkEditable(newText);

                        doc.Delete(tn0.Text.Id);

                        tn0 = new FaultLabel(newText, ptInsertion, tn0.FaultLineStart);
                        doc.Regenerate();

                    }
                }

                objList2.Add(tn0);
                // tn2 keeps the label just processed, possibly moved, so the next iteration
                // compares against its final box. tn, by contrast, is the unprocessed next label.
                tn2 = tn0;
                i++;
            }

            tn2 = null;
            i = 0;
            // bFlip ensures the reversal below happens once, at the midpoint.
            bool bFlip = false;

            faultObjList = new List<FaultLabel>();

            while (objList2.Count > 0)
            {
                tn = objList2.First();
                objList2.RemoveAt(0);

                if (tn2 != null)
                {
                    BoundingBoxXYZ bb = DMUtil.BoundingBoxNotNull(tn.Text, view);
                    BoundingBoxXYZ bb2 = DMUtil.BoundingBoxNotNull(tn2.Text, view);

                    if (i < count * 0.5)
                    {
                        // If this label's right edge plus one text height passes the previous
                        // label's right edge or its fault line, it is stacked above the previous
                        // label.
                        if (bb.Max.X + dTextHeight > bb2.Max.X || bb.Max.X + dTextHeight > tn2.FaultLineStart.X)
                        {
                            // Same X and alignment, but the note's Y becomes the top of the
                            // previous box, so the labels form a rising staircase.
                            XYZ ptInsertion = new XYZ(tn.TextPosition.X, bb2.Max.Y, 0);

                            TextNoteOptions tnOpt = new TextNoteOptions(tn.Text.TextNoteType.Id);
                            tnOpt.HorizontalAlignment = tn.Text.HorizontalAlignment;
                            tnOpt.VerticalAlignment = tn.Text.VerticalAlignment;
                            tnOpt.Rotation = 0;

                            TextNote newText = TextNote.Create(doc, view.Id, ptInsertion, tn.Text.Text, tnOpt);
                            DMUtil.MarkEditable(newText);

                            doc.Delete(tn.Text.Id);

                            tn = new FaultLabel(newText, ptInsertion, tn.FaultLineStart);
                            doc.Regenerate();

                            bb = DMUtil.BoundingBoxNotNull(tn.Text, view);
                            // yTop reports the highest label top to the caller, so it only ever
                            // increases here.
                            yTop = Math.Max(yTop, bb.Max.Y);
                        }
                    }
                    else
                    {
                        if (bb.Max.X + dTextHeight > bb2.Max.X || bb.Max.X + dTextHeight > tn2.FaultLineStart.X)
                        {
                            XYZ ptInsertion = new XYZ(tn.TextPosition.X, bb2.Max.Y, 0);

                            TextNoteOptions tnOpt = new TextNoteOptions(tn.Text.TextNoteType.Id);
                            tnOpt.HorizontalAlignment = tn.Text.HorizontalAlignment;
                            tnOpt.VerticalAlignment = tn.Text.VerticalAlignment;
                            tnOpt.Rotation = 0;
                            
                            TextNote newText = TextNote.Create(doc, view.Id, ptInsertion, tn.Text.Text, tnOpt);
                            DMUtil.MarkEditable(newText);

                            doc.Delete(tn.Text.Id);

                            tn = new FaultLabel(newText, ptInsertion, tn.FaultLineStart);
                            doc.Regenerate();
                            
                            bb = DMUtil.BoundingBoxNotNull(tn.Text, view);
                            yTop = Math.Max(yTop, bb.Max.Y);
                        }
                    }
                }
                faultObjList.Add(tn);
                tn2 = tn;
                i++;
                
                // Once half the labels are placed, the remainder is reversed and tn2 is cleared.
                // The second half is then stacked from the outermost label inward, with no
                // comparison against the first half.
                if (i >= count * 0.5 && !bFlip)
                {
                    objList2.Reverse();
                    tn2 = null;
                    bFlip = true;
                }
            }

        }

        /// <summary>
        /// Builds leader lines from each label's FaultLineStart to its text and creates them as one
        /// batch of detail curves. The curves are marked editable and appended to faultList.
        /// </summary>
        static void DrawFaultLineLeaders(List<FaultLabel> faultObjList, ref List<Element> faultList, double dTextHeight, View view)
        {
            Document doc = view.Document;
            CurveArray curveArr = new CurveArray();

            foreach (FaultLabel flo in faultObjList)
            {
                BoundingBoxXYZ bb = DMUtil.BoundingBoxNotNull(flo.Text, view);

                XYZ pos = flo.FaultLineStart;

                // A centered, middle-aligned label was placed left of its fault line by
                // ArrangeFaultLabels. The leader runs to a point one text height left of the line,
                // then horizontally at mid-text height to the text's right edge.
                if (flo.Text.VerticalAlignment == VerticalTextAlignment.Middle && flo.Text.HorizontalAlignment == HorizontalTextAlignment.Center)
                {
                    XYZ pTR = new XYZ(bb.Max.X, (bb.Min.Y + bb.Max.Y) * 0.5, 0);
                    XYZ pTL = new XYZ(pos.X - dTextHeight, pTR.Y, 0);
                    XYZ ptIntersection = null;

                    // A 0.875-turn (315 degree) direction from pTL is intersected with the fault
                    // line extended upward by dMaxTime. A hit below pos is discarded, and the
                    // leader then goes straight from pos to pTL.
                    if (DMUtil.Inters(pTL, DMUtil.Polar(pTL, Constants.Utility.TWOPI * 0.875, 1), pos, new XYZ(pos.X, pos.Y + dMaxTime, 0), out ptIntersection))
                    {
                        if (ptIntersection.Y < pos.Y)
                        {
                            ptIntersection = null;
                        }
                    }
                    if (ptIntersection != null)
                    {
                        curveArr.Append(Line.CreateBound(pos, ptIntersection));
                        curveArr.Append(Line.CreateBound(ptIntersection, pTL));
                    }
                    else
                    {
                        curveArr.Append(Line.CreateBound(pos, pTL));
                    }

                    curveArr.Append(Line.CreateBound(pTL, pTR));
                }
                else if (flo.Text.VerticalAlignment == VerticalTextAlignment.Middle && flo.Text.HorizontalAlignment == HorizontalTextAlignment.Left)
                {
                    XYZ pTL = new XYZ(bb.Min.X, (bb.Min.Y + bb.Max.Y) * 0.5, 0);
                    XYZ pTR = new XYZ(pos.X + dTextHeight, pTL.Y, 0);
                    XYZ ptIntersection = null;

                    if (DMUtil.Inters(pTR, DMUtil.Polar(pTR, Constants.Utility.TWOPI * 0.625, 1), pos, new XYZ(pos.X, pos.Y + dMaxTime, 0), out ptIntersection))
                    {
                        if (ptIntersection.Y < pos.Y)
                        {
                            ptIntersection = null;
                        }
                    }
                    if (ptIntersection != null)
                    {
                        curveArr.Append(Line.CreateBound(pos, ptIntersection));
                        curveArr.Append(Line.CreateBound(ptIntersection, pTR));
                    }
                    else
                    {
                        curveArr.Append(Line.CreateBound(pos, pTR));
                    }

                    curveArr.Append(Line.CreateBound(pTR, pTL));
                }
                else
                {
                    // Labels that were never moved get a single line from the fault point to the
                    // bottom centre of their text.
                    XYZ pTop = new XYZ((bb.Min.X + bb.Max.X) * 0.5, bb.Min.Y, 0);

                    // Coincident points are skipped because Revit cannot create a zero-length
                    // bound line.
                    if (!DMUtil.Eq(pTop, pos))
                        curveArr.Append(Line.CreateBound(pos, pTop));
                }
            }

            // NewDetailCurveArray is only called when at least one segment was collected.
            if (!curveArr.IsEmpty)
            {
                DetailCurveArray curveOutput = doc.Create.NewDetailCurveArray(view, curveArr);

                foreach (DetailCurve lineSeg in curveOutput)
                {
                    DMUtil.MarkEditable(lineSeg);
                    faultList.Add(lineSeg);
                }
            }
        }

        /// <summary>
        /// Lines on the log-log graph satisfy log10(y) = m*log10(x) + b, so y = x^m * 10^b. For
        /// example, with m = -1 and b = 3, x = 1000 gives y = 1.
        /// </summary>
        static double LogLogLine_Y(double m, double b, double x)
        {
            // inverse of LogLogLine_X
            return Math.Pow(x, m) * Math.Pow(10, b);
        }

        static double LogLogLine_X(double m, double b, double y)
        {
            // A slope of 0 is a horizontal line with no single x for a given y, so 0 is returned
            // instead of dividing by zero.
            if (m != 0)
            {
                return Math.Pow(y / Math.Pow(10, b), 1 / m);
            }
            return 0;
        }

        /// <summary>
        /// This is the slope through (x, y) for a known intercept; x = 1 makes the denominator
        /// log10(1) = 0.
        /// </summary>
        static double LogLogLine_M(double b, double x, double y)
        {
            return Math.Log10(y / Math.Pow(10, b)) / Math.Log10(x);
        }

        static double LogLogLine_M(XYZ p1, XYZ p2)
        {
            // For example, points (10, 100) and (100, 10) give log10(0.1)/log10(10) = -1.
            return Math.Log10(p2.Y / p1.Y) / Math.Log10(p2.X / p1.X);
        }

        static double LogLogLine_B(double m, double x, double y)
        {
            // Continuing that example, m = -1 at (10, 100) gives log10(100 / 0.1) = 3.
            return Math.Log10(y / Math.Pow(x, m));
        }

        static double LogLogLine_B(double m, XYZ p)
        {
            return LogLogLine_B(m, p.X, p.Y);
        }

        /// <summary>
        /// Converts current and time to drawing coordinates: each value's log10 is scaled by dScale
        /// and offset from pInsertion. Non-positive values map to offset 0, the same place as a
        /// value of 1. For example, a current of 1000 lands 3*dScale to the right.
        /// </summary>
        static XYZ GetPoint(double dXCurrent, double dYTime)
        {
            if (dXCurrent > 0)
                dXCurrent = Math.Log10(dXCurrent) * dScale;
            else
                dXCurrent = 0;
            if (dYTime > 0)
                dYTime = Math.Log10(dYTime) * dScale;
            else
                dYTime = 0;

            return pInsertion.Add(new XYZ(dXCurrent, dYTime, 0));
        }

        static XYZ GetPoint_X(double dXCurrent, double dYTime)
        {
            // X is taken as already on the graph's linear axis and only scaled. Y is logged
            // without the non-positive guard used in GetPoint.
            return pInsertion.Add(new XYZ(dXCurrent * dScale, Math.Log10(dYTime) * dScale, 0));
        }

        /// <summary>
        /// This is the inverse of GetPoint. For example, a point 2*dScale right of pInsertion gives
        /// a current of 10^2 = 100.
        /// </summary>
        static XYZ GetOriginalPoint(XYZ pGraph)
        {
            double dX;

            dX = pGraph.X - pInsertion.X;
            dX /= dScale;
            dX = Math.Pow(10, dX);

            double dY;

            dY = pGraph.Y - pInsertion.Y;
            dY /= dScale;
            dY = Math.Pow(10, dY);

            // When HasValue reports false for a result, 9999999999 is returned in its place.
            if (!dX.HasValue())
                dX = 9999999999;
            if (!dY.HasValue())
                dY = 9999999999;

            return new XYZ(dX, dY, 0);
        }

        /// <summary>
        /// Small values keep enough decimals to stay distinct. For example, 0.005 gives "0.005",
        /// 0.05 gives "0.05", 0.5 gives "0.5", and 1000 gives "1,000" with culture-dependent
        /// grouping. Because 0.0095 falls into the N2 range, it prints as "0.01".
        /// </summary>
        static string AxisLabel(double d)
        {
            if (d < 0.009)
                return d.ToString("N3");
            else if (d < 0.09)
                return d.ToString("N2");
            else if (d < 0.9)
                return d.ToString("N1");
            else
                return d.ToString("N0");
        }
    }
}
