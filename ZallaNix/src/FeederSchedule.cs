/*
 * Builds a feeder schedule table of detail elements in a drafting view, listing each feeder ID
 * segment placed in that view beside its wire callout text. UpdateSchedule collects the tagged
 * segment instances, merges them into FeederId entries sorted by ampacity, and draws the rows as
 * copies of the segment symbols, callout notes and detail lines. Rows that would run past a height
 * limit wrap into further columns to the right. Every created element is tagged with a schedule
 * flag and the insertion point, so FindSchedule can later find the old table, delete it and
 * recover where it stood. InsertSchedule and UpdateAllSchedules both use this find, delete and
 * redraw sequence.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix
{
    class FeederSchedule
    {
        /// <summary>
        /// Replaces the feeder schedule in the active view. It reuses the old insertion point when
        /// one is found, and otherwise asks the user to pick a point.
        /// </summary>
        public static void InsertSchedule(UIDocument uidoc, string sCommandName)
        {
            Document doc = uidoc.Document;
            View commandView = doc.ActiveView;
            // Only drafting views are handled; for any other view the command does nothing.
            if (!doc.IsDraftingView())
            {
                return;
            }
            // The group makes the delete and the redraw one undoable step. If the group is left
            // without Assimilate, disposing it rolls back the deletion.
            using (TransactionGroup treansgroup = new TransactionGroup(doc, sCommandName))
            {
                treansgroup.Start();
                XYZ pInsertion;
                // The old table's element ids and its insertion point are gathered before anything
                // is deleted, because the point is read from those elements.
                List<ElementId> prevFeederSchedule = FindSchedule(commandView, out pInsertion);
                using (Transaction t = new Transaction(doc, "trans"))
                {
                    t.Start();
                    doc.CheckoutElements(prevFeederSchedule);
                    doc.Delete(prevFeederSchedule);
                    t.Commit();
                }
                // A null point means FindSchedule found no old table, or none of its elements
                // carried a point.
                if (null == pInsertion)
                {
                    try
                    {
                        pInsertion = uidoc.Selection.PickPoint("Specify insertion point of feeder schedule:");
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        // On cancel the group is disposed without Assimilate, so the old table's
                        // deletion is undone.
                        return;
                    }
                }                
                // If the view has no feeder ID segments, UpdateSchedule only shows a message, and
                // the old table stays deleted once the group is assimilated.
                UpdateSchedule(commandView, pInsertion);
                treansgroup.Assimilate();
            }
        }

        /// <summary>
        /// One schedule row: a feeder ID with its callout, the symbol drawn for it, the widest ID
        /// width seen, and an ampacity used only for sorting.
        /// </summary>
        public class FeederId : System.IComparable<FeederId>
        {
            public int Ampacity;
            public string Id;
            public string Callout;
            public FamilySymbol Symbol;
            public double Width;
            /// <summary>
            /// Set once the symbol has been swapped for the graphic file's first type, so later
            /// segments with the same key don't swap it again.
            /// </summary>
            public bool IsDefault;
            /// <summary>
            /// Ampacity is looked up in the document's feeder tag table. Each record whose feeder
            /// ID equals _id exactly is checked in turn, and the first nonzero ampacity is kept;
            /// with no match it stays 0.
            /// </summary>
            public FeederId(Document doc, string _id, string _callout, FamilySymbol _fs, double _width)
            {
                Ampacity = 0;
                DMTable t = new DMTable(ElectricalSchemas.GetFeederTagSchema(), ElementInfo.GetDocumentDataStorage(doc));
                Field field = t.schema.GetField(FeederTagField.fieldFeederId);
                IDictionary<int, string> x = t.table.Get<IDictionary<int, string>>(field);  // Record : Feeder ID
                foreach (KeyValuePair<int, string> kv in x)
                {
                    if (kv.Value == _id)
                    {
                        Ampacity = t.GetFieldInt(FeederTagField.fieldAmpacity, kv.Key);
                        if (Ampacity != 0)
                        {
                            break;
                        }
                    }
                }
                Id = _id;
                Callout = _callout;
                Symbol = _fs;
                Width = _width;
                IsDefault = false;
            }
            public override string ToString()
            {
                return Id;
            }
            /// <summary>
            /// Orders by ampacity ascending, and by ID for equal ampacity, so entries with no
            /// ampacity found (0) come first.
            /// </summary>
            public int CompareTo(FeederId other)
            {
                if (this.Ampacity < other.Ampacity)
                {
                    return -1;
                }
                else if (this.Ampacity > other.Ampacity)
                {
                    return 1;
                }
                else
                {
                    return DMUtil.StringCompare(Id, other.Id);
                }
            }
        }
      
        /// <summary>
        /// Returns the ids of every element owned by the view that carries the schedule flag. It
        /// also yields the insertion point, or null if no flagged element holds one.
        /// </summary>
        public static List<ElementId> FindSchedule(View commandView, out XYZ pInsertion)
        {
            Document doc = commandView.Document;
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OwnedByView(commandView.Id);
            List<ElementId> result = new List<ElementId>();
            pInsertion = null;
            foreach(Element e in collector)
            {
                DMElementInfo info = ElementInfo.GetFeederScheduleInfo(e);
                if (info.GetBool("bFeederSchedule"))
                {
                    result.Add(e.Id);
                    // The header line flagged bInsertion overrides any point read from stored
                    // data. Its start point is the insertion point, because UpdateSchedule draws
                    // it from dy above the point and then moves everything down by dy.
                    if (info.GetBool("bInsertion"))
                    {
                        if (e is DetailLine dl)
                        {
                            pInsertion = dl.GeometryCurve.GetEndPoint(0);
                        }
                    }
                    else if (pInsertion == null)
                    {
                        // Fallback: the X and Y stored on each element by SetFeederScheduleInfo,
                        // with Z forced to 0.
                        pInsertion = new XYZ(info.GetDouble("dX"), info.GetDouble("dY"), 0);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Redraws every schedule listed in the document's FeederSchedule id list. Views whose old
        /// table yields no insertion point are skipped.
        /// </summary>
        public static void UpdateAllSchedules(Document doc)
        {
            DMElementInfo docInfo = ElementInfo.GetDocumentInfo(doc);
            // Each listed id is a header line; its owner view is the view whose table gets
            // rebuilt.
            foreach(ElementId id in docInfo.GetIdList("FeederSchedule"))
            {
                Element e = doc.GetElement(id);
                if (e != null && e.OwnerViewId != null)
                {
                    if (doc.GetElement(e.OwnerViewId) is View v)
                    {
                        List<ElementId> prevFeederSchedule = FindSchedule(v, out XYZ pInsertion);
                        if (pInsertion != null)
                        {
                            using (Transaction t = new Transaction(doc, "trans"))
                            {
                                t.Start();
                                doc.CheckoutElements(prevFeederSchedule);
                                doc.Delete(prevFeederSchedule);
                                t.Commit();
                            }
                            // UpdateSchedule opens and commits its own transaction, so this
                            // transaction object is never started.
                            using (Transaction t = new Transaction(doc, "UpdateAllSchedules"))
                            {
                                UpdateSchedule(v, pInsertion);
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Draws a new table with its top-left corner at pInsertion. Any old table must already be
        /// deleted, because the segment collector would also pick up the segment copies inside an
        /// old table.
        /// </summary>
        public static void UpdateSchedule(View commandView, XYZ pInsertion)
        {
            Document doc = commandView.Document;

            // Loads the feeder graphics data needed before LoadFamily and TypeList are called
            // below.
            OneLineDiagram.FeederGraphics.Load(doc);

            // Keyed by feeder ID, with a " (n)" suffix added when the same ID has a different
            // callout. width tracks the widest ID width over all entries.
            Dictionary<string, FeederId> table = new Dictionary<string, FeederId>();
            double width = 0;

            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfCategory(BuiltInCategory.OST_DetailComponents);
            collector.OfClass(typeof(FamilyInstance));
            collector.OwnedByView(commandView.Id);
            foreach (Element e in collector)
            {
                if (e is FamilyInstance fi)
                {
                    DMElementInfo info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                    // Only segment instances flagged as feeder ID segments become rows.
                    if (info.GetBool("IsFeederIdSegment"))
                    {
                        string id = fi.GetParamString(DMP.DMET_Circuit_FeederID);
                        string callout = fi.GetParamString(DMP.DMET_Circuit_WireCallout);
                        FeederId feederId;
                        // Same ID and same callout: the entry keeps the larger width and is
                        // removed here, so the Add below can put it back without a duplicate-key
                        // exception.
                        if (table.TryGetValue(id, out feederId))
                        {                            
                            if (feederId.Callout == callout)
                            {
                                feederId.Width = System.Math.Max(feederId.Width, fi.GetParamDouble("DME_IDWidth"));
                                table.Remove(id);
                            }
                            else
                            {
                                // Same ID but a different callout: suffixes from 2 upward are
                                // probed. For example, F1/A then F1/B gives "F1 (2)"; a later F1/B
                                // finds "F1 (2)" and adds nothing; F1/C gives "F1 (3)".
                                int index = 2;
                                while (table.TryGetValue(id + " (" + index.ToString() + ")", out feederId))
                                {
                                    if (feederId.Callout == callout)
                                    {
                                        // A suffixed entry already has this callout, so nothing is
                                        // added and its width is left as it was.
                                        index = 0;
                                        feederId = null;
                                        break;
                                    }
                                    index++;
                                }
                                if (index != 0)
                                {
                                    id = id + " (" + index.ToString() + ")";
                                    feederId = new FeederId(doc, id, callout, fi.Symbol, fi.GetParamDouble("DME_IDWidth"));
                                }
                            }
                        }
                        else
                        {
                            feederId = new FeederId(doc, id, callout, fi.Symbol, fi.GetParamDouble("DME_IDWidth"));
                        }
                        // When segments under one entry use different symbols, the entry switches
                        // to the first type in this instance's graphic file. If that file lists no
                        // types, the symbol stays as it is but the entry is still marked default.
                        if (feederId != null && !feederId.IsDefault && feederId.Symbol.Name != fi.Symbol.Name)
                        {
                            string flAdr = info.GetString("Graphic_File");
                            List<string> types = OneLineDiagram.FeederGraphics.TypeList(flAdr, doc);
                            if (types.Count > 0)
                            {
                                feederId.Symbol = OneLineDiagram.LoadFamily(doc, flAdr, types[0], "", false, true);
                            }
                            feederId.IsDefault = true;
                        }
                        if (feederId != null)
                        {
                            // Every row's segment copy is later given this same overall maximum
                            // width.
                            width = System.Math.Max(width, feederId.Width);
                            table.Add(id, feederId);
                        }
                    }
                }
            }
            List<FeederId> lfi = table.Values.ToList<FeederId>();
            // Sorted with FeederId.CompareTo: ampacity first, then ID.
            lfi.Sort();

            // With no segments, a message is shown and no transaction is opened.
            if (lfi.Count == 0)
            {
                DMUtil.MessageBox("No feeder IDs are inserted in the \"" + commandView.Name + "\" view.");
                return;
            }
            using (Transaction t = new Transaction(doc, "UpdateSchedule"))
            {
                t.Start();
                List<Element> greatings = new List<Element>();
                List<Element> texts = new List<Element>();
                List<Element> headerLines = new List<Element>();
                List<Element> cellLines = new List<Element>();
                List<FeederScheduleRow> rows = new List<FeederScheduleRow>();

                DMElementInfo info = ElementInfo.GetDocumentInfo(doc);

                TextNoteOptions options = new TextNoteOptions(DMUtil.GetTextNoteTypeId("FeederId_schedule_calloutText", doc, t));
                // A throwaway one-letter note measures the callout text height; the Regenerate is
                // needed before Height is valid.
                TextNote temp = TextNote.Create(doc, commandView.Id, new XYZ(0, 0, 0), "T", options);
                doc.Regenerate();
                // delta is the text height in model units, multiplied by the view scale; it is the
                // padding unit used throughout. For example, height 0.01 at scale 48 gives delta
                // 0.48, and width grows by 1.92.
                double delta = temp.Height * commandView.Scale;
                doc.Delete(temp.Id);
                width += delta * 4;
                XYZ topLeft = pInsertion;
                double calloutWidth = 0;
                double right = 0;
                // top is the lowest Y a row may reach before the table wraps to a new column.
                double top = pInsertion.Y - info.GetDouble("FeederId_schedule_maxHeight");
                double bottom = pInsertion.Y;
                bool first = true;
                foreach (FeederId fi in lfi)
                {
                    if (!fi.Symbol.IsActive)
                    {
                        fi.Symbol.Activate();
                    }
                    // First pass: rows are stacked downward from the insertion point in a single
                    // column. The second pass moves them into their final cells.
                    FamilyInstance fs = doc.Create.NewFamilyInstance(topLeft, fi.Symbol, commandView);
                    fs.MarkEditable();
                    fs.SetParam(OneLineDiagram.SegmentLength, width);
                    OneLineDiagram.InitSymbolLocation(fs, width * 0.5, t);
                    fs.SetParam("DME_IDWidth", fi.Width);
                    fs.SetParam(OneLineDiagram.SegmentVertical, false);
                    fs.SetParam(DMP.DMET_Circuit_FeederID, fi.Id, true);
                    doc.Regenerate();
                    // The bounding box is read after Regenerate so that it reflects the parameters
                    // just set.
                    BoundingBoxXYZ bb = fs.BoundingBoxNotNull(commandView);
                    greatings.Add(fs);
                    headerLines.Add(fs);
                    XYZ pFsNew = new XYZ(topLeft.X + delta, topLeft.Y - delta, 0);
                    // Moves the symbol so its bounding-box top-left sits one delta right of and
                    // below the row's top-left corner.
                    ElementTransformUtils.MoveElement(doc, fs.Id, pFsNew - new XYZ(bb.Min.X, bb.Max.Y, 0));
                    doc.Regenerate();
                    bb = fs.BoundingBoxNotNull(commandView);
                    // The divider between symbol and callout sits one delta right of the symbol;
                    // the row bottom sits one delta below it.
                    XYZ pLineTop = new XYZ(bb.Max.X + delta, topLeft.Y, 0);
                    XYZ pLineBottom = new XYZ(bb.Max.X + delta, bb.Min.Y - delta, 0);
                    XYZ pLineLeft = new XYZ(topLeft.X, bb.Min.Y - delta, 0);
                    if (first)
                    {
                        right = pLineTop.X;
                    }
                    else
                    {
                        right = System.Math.Max(right, pLineTop.X);
                    }
                    // The callout starts one delta right of the divider, at the row's vertical
                    // middle raised by half a delta.
                    XYZ pCallout = new XYZ(pLineTop.X + delta, (topLeft.Y + pLineLeft.Y) * 0.5 + delta * 0.5, 0);
                    TextNote calout = TextNote.Create(doc, commandView.Id, pCallout, fi.Callout, options);
                    if (calout != null)
                    {
                        calout.MarkEditable();
                        greatings.Add(calout);
                        texts.Add(calout);
                        doc.Regenerate();
                        // Note width is scaled the same way as height, so calloutWidth is in model
                        // units.
                        calloutWidth = System.Math.Max(calloutWidth, calout.Width * commandView.Scale);
                    }
                    bottom = pLineLeft.Y;
                    // Records the symbol's bounding-box centre and the callout point so the second
                    // pass can move both by exact offsets.
                    rows.Add(new FeederScheduleRow(fs, new XYZ((bb.Min.X + bb.Max.X) * 0.5, (bb.Min.Y + bb.Max.Y) * 0.5, (bb.Min.Z + bb.Max.Z) * 0.5), calout, pCallout, topLeft.Y, pLineLeft.Y));
                    topLeft = pLineLeft;
                    first = false;
                }
                // x0 and x1 are the current column's outer edges and dx is the column width. xS
                // holds a Y value: the bottom of the last row drawn in the current column.
                double x0 = pInsertion.X;
                double xS = x0;
                double x1 = right + calloutWidth + delta * 2;
                double dx = x1 - x0;

                TextNoteOptions tnOptions = new TextNoteOptions(DMUtil.GetTextNoteTypeId("FeederId_schedule_titleText", doc, t));
                tnOptions.HorizontalAlignment = HorizontalTextAlignment.Center;
                tnOptions.VerticalAlignment = VerticalTextAlignment.Middle;
                XYZ pInsertionZero = new XYZ(x1, pInsertion.Y, 0);
                // The title is created at the insertion point and then moved, because its height
                // is only known after Regenerate.
                TextNote title = TextNote.Create(doc, commandView.Id, pInsertion, info.GetString("FeederId_schedule_defaulTitle"), tnOptions);
                title.MarkEditable();
                doc.Regenerate();
                // Centres the title between the column edges, 1.5 title heights above the
                // insertion point.
                ElementTransformUtils.MoveElement(doc, title.Id, new XYZ((pInsertion.X + pInsertionZero.X) * 0.5, pInsertion.Y + title.Height * commandView.Scale * 1.5, 0) - pInsertion);
                greatings.Add(title);
                // dy, three title heights, is the height of the header band above the rows.
                double dy = title.Height * commandView.Scale * 3;
                XYZ pHealineLeft = new XYZ(pInsertion.X, pInsertion.Y + dy, 0);
                XYZ pHealineRight = new XYZ(pInsertionZero.X, pHealineLeft.Y, 0);
                // Left header line, drawn from the header top down to the insertion point. It is
                // the only element flagged bInsertion, and its id is recorded in the document list
                // read by UpdateAllSchedules.
                DetailLine dl = doc.Create.NewDetailCurve(commandView, Line.CreateBound(pHealineLeft, pInsertion)) as DetailLine;
                dl.MarkEditable();
                greatings.Add(dl);
                headerLines.Add(dl);                
                
                info = ElementInfo.GetFeederScheduleInfo(dl);
                info.SetBool("bInsertion", true);
                info.SaveDuringTransaction();
                info = ElementInfo.GetDocumentInfo(doc);
                info.SetIdList("FeederSchedule", dl.Id);
                info.SaveDuringTransaction();
                
                // info was switched back to the document info above, so later title lookups read
                // the document's settings.
                dl = doc.Create.NewDetailCurve(commandView, Line.CreateBound(pHealineLeft, pHealineRight)) as DetailLine;
                dl.MarkEditable();
                greatings.Add(dl);
                headerLines.Add(dl);

                dl = doc.Create.NewDetailCurve(commandView, Line.CreateBound(pHealineRight, pInsertionZero)) as DetailLine;
                dl.MarkEditable();
                greatings.Add(dl);
                headerLines.Add(dl);


                bool first1 = true;
                int currPage = 0;
                double deltaY = 0;
                foreach (FeederScheduleRow fsr in rows)
                {
                    // Rows in later columns are lifted by whole multiples of deltaY, the offset
                    // fixed at the first wrap.
                    fsr.YTop += deltaY * currPage;
                    fsr.YBottom += deltaY * currPage;
                    // The dy term allows for the final shift down by dy. At least one row is
                    // always placed in each column before a wrap.
                    if (!first1 && fsr.YBottom - dy < top)
                    {
                        dl = doc.Create.NewDetailCurve(commandView, Line.CreateBound(new XYZ(x0, xS, 0), new XYZ(x1, xS, 0))) as DetailLine;
                        dl.MarkEditable();
                        greatings.Add(dl);
                        headerLines.Add(dl);
                        // The next column starts one delta right of the previous one, with the
                        // same width.
                        x0 += dx + delta;
                        right += dx + delta;
                        x1 += dx + delta;
                        first1 = true;
                        currPage++;
                        // deltaY is taken only once, at the first wrap. For example, insertion Y 0
                        // and the first overflowing row's top at -10 give deltaY 10: column two is
                        // raised by 10, column three by 20.
                        if (deltaY == 0)
                        {
                            deltaY = pInsertion.Y - fsr.YTop;
                        }
                        fsr.YTop += deltaY;
                        fsr.YBottom += deltaY;
                        title = TextNote.Create(doc, commandView.Id, new XYZ(x0, pInsertion.Y, 0), info.GetString("FeederId_schedule_defaulTitle"), tnOptions);
                        title.MarkEditable();
                        doc.Regenerate();
                        ElementTransformUtils.MoveElement(doc, title.Id, new XYZ((x0 + x1) * 0.5, pInsertion.Y + title.Height * commandView.Scale * 1.5, 0) - new XYZ(x0, pInsertion.Y, 0));
                        greatings.Add(title);
                        topLeft = new XYZ(x0, pInsertion.Y, 0);
                        pInsertionZero = new XYZ(x1, pInsertion.Y, 0);
                        pHealineLeft = new XYZ(x0, pInsertion.Y + dy, 0);
                        pHealineRight = new XYZ(x1, pHealineLeft.Y, 0);
                        dl = doc.Create.NewDetailCurve(commandView, Line.CreateBound(pHealineLeft, topLeft)) as DetailLine;
                        dl.MarkEditable();
                        greatings.Add(dl);
                        headerLines.Add(dl);
                        dl = doc.Create.NewDetailCurve(commandView, Line.CreateBound(pHealineLeft, pHealineRight)) as DetailLine;
                        dl.MarkEditable();
                        greatings.Add(dl);
                        headerLines.Add(dl);
                        dl = doc.Create.NewDetailCurve(commandView, Line.CreateBound(pHealineRight, pInsertionZero)) as DetailLine;
                        dl.MarkEditable();
                        greatings.Add(dl);
                        headerLines.Add(dl);
                    }


                    // Outer borders and the top line use header style; the divider and the lines
                    // between rows use cell style.
                    dl = doc.Create.NewDetailCurve(commandView, Line.CreateBound(new XYZ(x0, fsr.YTop, 0), new XYZ(x0, fsr.YBottom, 0))) as DetailLine;
                    dl.MarkEditable();
                    greatings.Add(dl);
                    headerLines.Add(dl);
                    dl = doc.Create.NewDetailCurve(commandView, Line.CreateBound(new XYZ(x1, fsr.YTop, 0), new XYZ(x1, fsr.YBottom, 0))) as DetailLine;
                    dl.MarkEditable();
                    greatings.Add(dl);
                    headerLines.Add(dl);
                    dl = doc.Create.NewDetailCurve(commandView, Line.CreateBound(new XYZ(right, fsr.YTop, 0), new XYZ(right, fsr.YBottom, 0))) as DetailLine;
                    dl.MarkEditable();
                    greatings.Add(dl);
                    cellLines.Add(dl);
                    dl = doc.Create.NewDetailCurve(commandView, Line.CreateBound(new XYZ(x0, fsr.YTop, 0), new XYZ(x1, fsr.YTop, 0))) as DetailLine;
                    dl.MarkEditable();
                    greatings.Add(dl);
                    // The first row's top line in each column closes the header band, so it takes
                    // header style.
                    if (first1)
                    {
                        headerLines.Add(dl);
                        first1 = false;
                    }
                    else
                    {
                        cellLines.Add(dl);
                    }
                    // Centres the symbol in the left cell and moves the callout one delta right of
                    // the divider.
                    fsr.Segment.Move(fsr.SegmentMiddle, new XYZ((x0 + right) * 0.5, (fsr.YTop + fsr.YBottom) * 0.5, 0));
                    if (fsr.Callout != null)
                    {
                        fsr.Callout.Move(fsr.CalloutInsertion, new XYZ(right + delta, (fsr.YTop + fsr.YBottom) * 0.5 + delta * 0.5, 0));
                    }
                    xS = fsr.YBottom;
                }
                // Closes the bottom of the last column.
                dl = doc.Create.NewDetailCurve(commandView, Line.CreateBound(new XYZ(x0, xS, 0), new XYZ(x1, xS, 0))) as DetailLine;
                dl.MarkEditable();
                greatings.Add(dl);
                headerLines.Add(dl);

                // Moves the whole table down by dy so the header's top edge lies on the insertion
                // point.
                ElementTransformUtils.MoveElements(doc, greatings.Select(x => x.Id).ToList(), new XYZ(0, -dy, 0));

                DMUtil.SetLineStyle(headerLines, "FeederId_schedule_borderStyle", commandView, doc);
                DMUtil.SetLineStyle(cellLines, "FeederId_schedule_cellStyle", commandView, doc);

                // Every created element is tagged with the schedule flag and the insertion point
                // so FindSchedule can find it and delete it later.
                foreach (Element e in greatings)
                {
                    SetFeederScheduleInfo(e, pInsertion);
                }
                t.Commit();
            }
        }

        /// <summary>
        /// A first-pass row: the placed symbol and callout with their reference points, and the
        /// row's Y range, which the wrapping pass rewrites.
        /// </summary>
        private class FeederScheduleRow
        {
            public FamilyInstance Segment;
            public XYZ SegmentMiddle;
            public TextNote Callout;
            public XYZ CalloutInsertion;
            public double YTop;
            public double YBottom;
            public FeederScheduleRow(FamilyInstance _segment, XYZ _segmentMiddle, TextNote _callout, XYZ _calloutInsertion, double _ytop, double _ybottom)
            {
                Segment = _segment;
                SegmentMiddle = _segmentMiddle;
                Callout = _callout;
                CalloutInsertion = _calloutInsertion;
                YTop = _ytop;
                YBottom = _ybottom;
            }
        }


        /// <summary>
        /// Flags the element as part of a feeder schedule and stores the insertion X and Y, inside
        /// the caller's open transaction. A null element is skipped.
        /// </summary>
        public static void SetFeederScheduleInfo(Element e, XYZ pInsertion)
        {
            if (e != null)
            {
                DMElementInfo info = ElementInfo.GetFeederScheduleInfo(e);
                info.SetBool("bFeederSchedule", true);
                info.SetDouble("dX", pInsertion.X);
                info.SetDouble("dY", pInsertion.Y);
                info.SaveDuringTransaction();
            }
        }
    }
}
