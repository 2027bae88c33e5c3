/*
 * Stores, reads back and redraws selective coordination graphs in Revit drafting views, using
 * key-value info attached to detail lines and other elements. SetGraphInfo writes a graph's
 * number, titles, insertion point and per-breaker records onto an element. GetGraphInfo finds the
 * anchor detail line with the same graph number in a view and rebuilds the insertion point and
 * breaker list from it. UpdateGraph and UpdateGraphList feed that stored data back into DrawGraph,
 * while InsertGraph picks a point and a fresh graph number for a new graph. The selection helpers
 * keep prompting until the user picks an element that carries graph or curve data, or cancels.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.Text;
using System.Linq;
using ZallaNix.UIForm;
using ZallaNix.Electrical;

namespace ZallaNix
{
    public partial class TimeCurrentCurve : IDisposable
    {
        private const double dMinTime = 0.010;
        private const double dMaxTime = 10000;
        private static XYZ pInsertion; //insert point
        private static double dScale;
        /// <summary>
        /// Re-reads DmBreakerDbHelper.StructureCode on each access rather than caching it.
        /// </summary>
        private static int structureCode { get { return DmBreakerDbHelper.StructureCode; } }

        #region CLEANUP

        /// <summary>
        /// Lets callers wrap breaker-database work in a using block, so the database is closed even
        /// if an update throws.
        /// </summary>
        public void Dispose()
        {
            CloseBreakerDatabase();
        }

        #endregion CLEANUP

        #region INTERFACE TO DROP GRAPHS

        /// <summary>
        /// Refreshes every graph whose anchor id is held in the document-level info under the
        /// "TCCGraph" list key.
        /// </summary>
        public static void UpdateAllGraphs(Document doc)
        {
            UpdateGraphList(doc, ElementInfo.GetDocumentInfo(doc));
        }

        //given a list of graph ids, updates them all
        public static bool UpdateGraphList(Document doc, DMElementInfo infoWithGraphList)
        {
            // A null info means there is no list to walk, so the call reports failure rather than
            // success.
            if (infoWithGraphList == null)
            {
                return false;
            }
            bool bSuccess = true;
            using (new TimeCurrentCurve()) //open and close the database if any graphs need updated
            {
                // Each id names an anchor detail line, and its owner view is the drafting view the
                // graph is drawn in. Ids that no longer resolve, or whose owner is not a View, are
                // skipped without affecting the result.
                foreach (ElementId idViewGraph in infoWithGraphList.GetIdList("TCCGraph"))
                {
                    Element eDetailLine = doc.GetElement(idViewGraph);
                    if (eDetailLine != null && eDetailLine.OwnerViewId != null)
                    {
                        View viewGraph = doc.GetElement(eDetailLine.OwnerViewId) as View;
                        if (viewGraph != null)
                        {
                            // Errors are suppressed so that a batch update does not raise a
                            // message for each graph.
                            bool bCurrentSuccess = UpdateGraph(viewGraph, eDetailLine, false);
                            // UpdateGraph runs before the AND, so one failure never short-circuits
                            // the redraw of the rest. For example, results true, false, true leave
                            // bSuccess false, but all three graphs are still redrawn.
                            bSuccess = bCurrentSuccess && bSuccess;
                        }
                    }
                }
            }
            return bSuccess;
        }

        /// <summary>
        /// Redraws one graph from the data stored on e. Returns false when the view is not a
        /// drafting view or when no anchor line with e's graph number is found in viewGraph.
        /// </summary>
        public static bool UpdateGraph(View viewGraph, Element e, bool bDisplayError)
        {
            if (!DMUtil.IsDraftingView(viewGraph, bDisplayError))
            {
                return false;
            }
            int iSCGraphNum;
            XYZ pInsert;
            List<SCGInfo> breakerList;
            string sTitle, sSubtitle, sNote;
            // The insertion point comes from the anchor line's current start point plus its stored
            // offset, so moving that line moves the redrawn graph.
            if (GetGraphInfo(e, viewGraph.Id, out iSCGraphNum, out pInsert, out breakerList, out sTitle, out sSubtitle, out sNote))
            {
                return DrawGraph(viewGraph, pInsert, iSCGraphNum, breakerList, sTitle, sSubtitle, sNote, bDisplayError);
            }
            return false;
        }

        public static void InsertGraph(UIDocument uidoc, int iSCGraphNum, List<SCGInfo> breakerList, string sTitle, string sSubtitle, string sNote, XYZ pInsertion = null)
        {
            if (!DMUtil.IsDraftingView(uidoc.Document))
            {
                return;
            }
            Document doc = uidoc.Document;
            View viewCurrent = doc.ActiveView;

            // A non-positive number asks for a new graph: the user picks the insertion point, and
            // the number is chosen past every anchored graph already in this view. A positive
            // number redraws that graph at the given pInsertion, which defaults to null.
            if (iSCGraphNum <= 0)
            {
                try
                {
                    // This assigns the pInsertion parameter, which hides the static field of the
                    // same name, so the static field is left unchanged.
                    pInsertion = uidoc.Selection.PickPoint("Specify insertion point of selective coordination graph:");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Cancelling the pick abandons the insert without drawing anything.
                    return;
                }

                FilteredElementCollector globalelementCollector = new FilteredElementCollector(doc);
                globalelementCollector.OwnedByView(viewCurrent.Id);
                globalelementCollector.OfClass(typeof(CurveElement));
                foreach (Element e in globalelementCollector)
                {
                    DetailLine dl = e as DetailLine;
                    if (dl != null)
                    {
                        DMElementInfo detailLineInfo = ElementInfo.GetSCGInfo(dl);
                        int iExistingSCGraphNum = 0;
                        // Only lines flagged bOffset count as anchors. With anchors numbered 1 and
                        // 3 and iSCGraphNum passed as 0, the value becomes max(0,2)=2 and then
                        // max(2,4)=4, in either visiting order.
                        if (detailLineInfo.GetBool("bOffset") && detailLineInfo.TryGetInt("iSCGraphNum", out iExistingSCGraphNum))
                        {
                            iSCGraphNum = Math.Max(iSCGraphNum, iExistingSCGraphNum + 1);
                        }
                    }
                }
            }
            // DrawGraph receives true for bDisplayError because this is an interactive command.
            DrawGraph(viewCurrent, pInsertion, iSCGraphNum, breakerList, sTitle, sSubtitle, sNote, true);
        }

        /// <summary>
        /// Returns a graph element: a detail line, detail spline, text note or filled region that
        /// carries iSCGraphNum. Returns null on cancel, or when picking is not allowed in the view.
        /// </summary>
        public static Element SelectCoordinationGraph(string sPrompt, UIDocument uidoc)
        {
            Element element = null;
            FamilyInstance panel = null;
            // A preselected element is reused without prompting only when
            // DMUtil.GetFamilyInstanceFromElement returns a family instance for it. Otherwise the
            // user is asked to pick.
            if (uidoc.Selection.GetElementIds().Count > 0)
            {
                element = uidoc.Document.GetElement(uidoc.Selection.GetElementIds().First());
                panel = DMUtil.GetFamilyInstanceFromElement(element);
            }
            if (panel == null)
            {
                ElementId id;
                try
                {
                    Reference r = uidoc.Selection.PickObject(ObjectType.Element, sPrompt);
                    id = r.ElementId;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return null;
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    DMUtil.MessageBox("You cannot run this command in the current view.");
                    return null;
                }
                element = uidoc.Document.GetElement(id);
                panel = DMUtil.GetFamilyInstanceFromElement(element);
            }
            if (element == null)
            {
                return null;
            }
            DMElementInfo info = ElementInfo.GetSCGInfo(element);
            int iSCGraphNum;
            // A family instance taken from the selection never passes this type test, so it always
            // ends in the retry branch.
            if ((element is DetailLine || element is DetailNurbSpline || element is TextNote || element is FilledRegion) && info.TryGetInt("iSCGraphNum", out iSCGraphNum))
            {
                return element;
            }
            else
            {
                // Clearing the selection before recursing forces the next call to prompt. The user
                // is re-asked until a valid graph element is picked or the prompt is cancelled,
                // and each wrong pick adds one level of recursion.
                ICollection<ElementId> selectedElements = new List<ElementId>();

                uidoc.Selection.SetElementIds(selectedElements);
                return SelectCoordinationGraph(sPrompt, uidoc);
            }
        }

        /// <summary>
        /// Follows the same selection flow as SelectCoordinationGraph, but accepts any element type
        /// as long as it carries an iCurveNum value.
        /// </summary>
        public static Element SelectCoordinationCurve(string sPrompt, UIDocument uidoc)
        {
            Element element = null;
            FamilyInstance panel = null;
            if (uidoc.Selection.GetElementIds().Count > 0)
            {
                element = uidoc.Document.GetElement(uidoc.Selection.GetElementIds().First());
                panel = DMUtil.GetFamilyInstanceFromElement(element);
            }
            if (panel == null)
            {
                ElementId id;
                try
                {
                    Reference r = uidoc.Selection.PickObject(ObjectType.Element, sPrompt);
                    id = r.ElementId;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return null;
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    DMUtil.MessageBox("You cannot run this command in the current view.");
                    return null;
                }
                element = uidoc.Document.GetElement(id);
                panel = DMUtil.GetFamilyInstanceFromElement(element);
            }
            if (element == null)
            {
                return null;
            }
            DMElementInfo info = ElementInfo.GetSCGInfo(element);
            int iCurveNum;
            if (info.TryGetInt("iCurveNum", out iCurveNum))
            {
                return element;
            }
            else
            {
                ICollection<ElementId> selectedElements = new List<ElementId>();

                uidoc.Selection.SetElementIds(selectedElements);
                return SelectCoordinationCurve(sPrompt, uidoc);
            }
        }
        #endregion INTERFACE TO DROP GRAPHS

        #region READ/WRITE STORED INFORMATION

        /// <summary>
        /// Writes graph data onto e, and does nothing when e is null. Per-breaker keys are suffixed
        /// with the breaker's list index. For example, breaker 0 uses iBreakerNum0 and
        /// bCustomCurve0, plus either sFilePath0/sFileLabel0 or idBreaker0/eType0/cType0.
        /// </summary>
        public static void SetGraphInfo(Element e, int iSCGraphNum, XYZ pInsertion, bool bOffsetInsertion, List<SCGInfo> breakerList, string sTitle, string sSubtitle, string sNote)
        {
            if (e != null)
            {
                DMElementInfo info = ElementInfo.GetSCGInfo(e);
                info.SetInt("iSCGraphNum", iSCGraphNum);
                info.SetString("sTitle", sTitle);
                info.SetString("sSubtitle", sSubtitle);
                info.SetString("sNote", sNote);
                DetailLine dl = e as DetailLine;
                // On a detail line, the point is stored relative to the line's start point, and
                // bOffset marks the line as the anchor that GetGraphInfo looks for. For example,
                // insertion (10,5) with line start (8,1) stores dX=2 and dY=4. Otherwise the
                // absolute X and Y are stored, and Z is not written.
                if (bOffsetInsertion && dl != null)
                {
                    XYZ pOffset = pInsertion - dl.GeometryCurve.GetEndPoint(0);
                    info.SetDouble("dX", pOffset.X);
                    info.SetDouble("dY", pOffset.Y);
                    info.SetBool("bOffset", true);
                }
                else
                {
                    info.SetDouble("dX", pInsertion.X);
                    info.SetDouble("dY", pInsertion.Y);
                }
                foreach (SCGInfo sincrecord in breakerList)
                {
                    // IndexOf returns the first match, so a record listed twice gets its first
                    // index both times, and the second pass rewrites the same keys.
                    int i = breakerList.IndexOf(sincrecord);
                    info.SetInt("iBreakerNum" + i.ToString(), i);
                    info.SetBool("bCustomCurve" + i.ToString(), (sincrecord.TimeCurrentCurveInfo.eType == TCCInfo.EquipmentType.Custom));
                    if (sincrecord.TimeCurrentCurveInfo.eType == TCCInfo.EquipmentType.Custom)
                    {
                        info.SetString("sFilePath" + i.ToString(), sincrecord.FilePath);
                        info.SetString("sFileLabel" + i.ToString(), sincrecord.Name);
                    }
                    else
                    {
                        // Non-custom records store the breaker element id plus the equipment and
                        // connection types as ints, which GetGraphInfo and GetCurveInfo cast back
                        // to the enums.
                        info.SetId("idBreaker" + i.ToString(), sincrecord.Id);
                        info.SetInt("eType" + i.ToString(), (int)sincrecord.TimeCurrentCurveInfo.eType);
                        info.SetInt("cType" + i.ToString(), (int)sincrecord.TimeCurrentCurveInfo.cType);
                    }
                }
                info.SaveDuringTransaction();
            }
        }

        /// <summary>
        /// Fills the outputs from the info on e, then searches the view for the detail line flagged
        /// bOffset with the same graph number. That anchor supplies the final insertion point and
        /// the breaker list. Returns false, with breakerList null, when no such anchor exists.
        /// </summary>
        public static bool GetGraphInfo(Element e, ElementId idViewGraph, out int iSCGraphNum, out XYZ pInsertion, out List<SCGInfo> breakerList, out string sTitle, out string sSubtitle, out string sNote)
        {
            iSCGraphNum = 0;
            sTitle = "";
            sSubtitle = "";
            sNote = "";
            breakerList = null;
            pInsertion = null;
            DMElementInfo info = ElementInfo.GetSCGInfo(e);
            iSCGraphNum = info.GetInt("iSCGraphNum");
            sTitle = info.GetString("sTitle");
            sSubtitle = info.GetString("sSubtitle");
            sNote = info.GetString("sNote");
            // This point stays in the out parameter only when no anchor is found, because a match
            // below replaces it.
            pInsertion = new XYZ(info.GetDouble("dX"), info.GetDouble("dY"), info.GetDouble("dZ"));
            Document doc = e.Document;
            //get the breakers from the detail line
            FilteredElementCollector globalelementCollector = new FilteredElementCollector(doc);
            globalelementCollector.OwnedByView(idViewGraph);
            globalelementCollector.OfClass(typeof(CurveElement));
            // The first matching anchor returns immediately, so any later line with the same
            // number is ignored.
            foreach (Element ee in globalelementCollector)
            {
                DetailLine dl = ee as DetailLine;
                if (dl != null)
                {
                    DMElementInfo infoTest = ElementInfo.GetSCGInfo(ee);
                    if (infoTest.GetBool("bOffset") && infoTest.GetInt("iSCGraphNum") == iSCGraphNum)
                    {
                        // Reverses SetGraphInfo's offset: start point (8,1) plus stored (2,4)
                        // gives (10,5). Z is always 0.
                        pInsertion = dl.GeometryCurve.GetEndPoint(0) + new XYZ(infoTest.GetDouble("dX"), infoTest.GetDouble("dY"), 0);
                        List<SCGInfo> v = new List<SCGInfo>();
                        int i = 0;
                        int iBreaker;
                        // Breakers are read from index 0 upward, and the loop stops at the first
                        // missing iBreakerNum key, so a gap in the numbering ends the list there.
                        while (infoTest.TryGetInt("iBreakerNum" + i.ToString(), out iBreaker))
                        {
                            SCGInfo vRecord = new SCGInfo();
                            // SetGraphInfo stores each iBreakerNum value equal to its index, so
                            // the value selects the same suffix for the remaining keys.
                            bool bCustom = infoTest.GetBool("bCustomCurve" + iBreaker.ToString());
                            if (bCustom)
                            {
                                string sFilePath = infoTest.GetString("sFilePath" + iBreaker.ToString());
                                string sFileLabel = infoTest.GetString("sFileLabel" + iBreaker.ToString());
                                vRecord.AddCustom(sFilePath, sFileLabel);
                            }
                            else
                            {
                                ElementId id = infoTest.GetId("idBreaker" + iBreaker.ToString());
                                // The stored types are assigned after AddPanel, so they replace
                                // any type values AddPanel set on TimeCurrentCurveInfo.
                                vRecord.AddPanel(id, doc);
                                TCCInfo.EquipmentType eType = (TCCInfo.EquipmentType)infoTest.GetInt("eType" + iBreaker.ToString());
                                vRecord.TimeCurrentCurveInfo.eType = eType;
                                TCCInfo.ConnectionType cType = (TCCInfo.ConnectionType)infoTest.GetInt("cType" + iBreaker.ToString());
                                vRecord.TimeCurrentCurveInfo.cType = cType;
                            }
                            v.Add(vRecord);
                            i++;
                        }
                        breakerList = v;
                        return true;
                    }
                }
            }
            return false;
        }

        #region curve number information

        /// <summary>
        /// Tags e with its curve number, which SelectCoordinationCurve and GetCurveInfo use to
        /// match it to a breaker record.
        /// </summary>
        public static void SetCurveinfo(Element e, int iCurveNum)
        {
            DMElementInfo info = ElementInfo.GetSCGInfo(e);
            //stores the curve number, so we can match the curve to the equipment
            info.SetInt("iCurveNum", iCurveNum);
            info.SaveDuringTransaction();
        }

        /// <summary>
        /// Rebuilds the single breaker record for curve e. The curve number selects the iBreakerNum
        /// key, and that key's value selects the remaining suffixed keys, all read from e's own
        /// info. Returns null when either key is missing, for example when e has a curve number but
        /// no breaker keys.
        /// </summary>
        public static SCGInfo GetCurveInfo(Element e)
        {
            DMElementInfo info = ElementInfo.GetSCGInfo(e);
            int iCurve;
            if (info.TryGetInt("iCurveNum", out iCurve))
            {
                int iBreaker;
                if (info.TryGetInt("iBreakerNum" + iCurve.ToString(), out iBreaker))
                {
                    SCGInfo v = new SCGInfo();
                    bool bCustom = info.GetBool("bCustomCurve" + iBreaker.ToString());
                    if (bCustom)
                    {
                        string sFilePath = info.GetString("sFilePath" + iBreaker.ToString());
                        string sFileLabel = info.GetString("sFileLabel" + iBreaker.ToString());
                        v.AddCustom(sFilePath, sFileLabel);
                    }
                    else
                    {
                        ElementId id = info.GetId("idBreaker" + iBreaker.ToString());
                        TCCInfo.EquipmentType eType = (TCCInfo.EquipmentType)info.GetInt("eType" + iBreaker.ToString());
                        TCCInfo.ConnectionType cType = (TCCInfo.ConnectionType)info.GetInt("cType" + iBreaker.ToString());
                        v.AddPanel(id, e.Document);
                        v.TimeCurrentCurveInfo.eType = eType;
                        v.TimeCurrentCurveInfo.cType = cType;
                    }
                    return v;
                }
            }
            return null;
        }
        #endregion curve number imformation
        #endregion READ/WRITE STORED INFORMATION
    }
}
