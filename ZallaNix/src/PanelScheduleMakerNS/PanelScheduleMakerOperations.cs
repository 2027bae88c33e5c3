/*
 * Draws Revit panel schedules onto a view as text notes and lines, and keeps them so they can be
 * redrawn in place. The insert commands take a picked point or a row layout and build a
 * PanelScheduleView for each panel through TransientScheduleView. A PanelScheduleMaker measures
 * and draws each schedule. DrawAndRegister first deletes the panel's earlier schedule on that
 * view, then tags every drawn element with the marker and the panel id. The first drawn element
 * becomes the anchor, which stores the origin and the schedule view and template ids, and the
 * panel keeps a list of its anchors that the update, redraw and change-template commands read
 * back. Each step runs in its own Transaction, and the commands wrap the steps in a
 * TransactionGroup that is either assimilated into one undo step or rolled back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.PanelScheduleMakerNS
{
    public static class PanelScheduleMakerOperations
    {
        /// <summary>
        /// Stored as true on every drawn schedule element. A text note or line without it is never
        /// treated as schedule graphics.
        /// </summary>
        private const string MarkerKey = "bScheduleMakerElement";
        /// <summary>
        /// Every drawn element also stores its panel's id. This is how an element is traced back to
        /// its panel, and how one panel's elements are told apart from another's on the same view.
        /// </summary>
        private const string PanelIdKey = "idScheduleMakerPanel";
        /// <summary>
        /// Written on the anchor only. When the view was created from a template just for drawing,
        /// Dispose deletes it afterwards, so this id later finds nothing and lookups fall back to
        /// the stored template id.
        /// </summary>
        private const string ScheduleViewIdKey = "idScheduleMakerView";
        /// <summary>
        /// Written on the anchor only, and only when a valid template id was known. A schedule
        /// drawn straight from an existing view has none, and its template is then read from that
        /// stored view.
        /// </summary>
        private const string ScheduleTemplateIdKey = "idScheduleMakerTemplate";
        /// <summary>
        /// Together these give the corner the schedule was drawn at. Redraws build their origin
        /// from them with Z set to 0, so the schedule comes back at the same spot.
        /// </summary>
        private const string OriginXKey = "dScheduleMakerX";
        private const string OriginYKey = "dScheduleMakerY";
        /// <summary>
        /// Kept on the panel: the ids of its anchors, read by FindAnchorOnView and Update.
        /// DeleteExistingSchedule removes the ids of deleted elements from it, and
        /// RegisterScheduleElements adds the new anchor.
        /// </summary>
        private const string AnchorIdListKey = "ScheduleMakerAnchor";

        /// <summary>
        /// Dialog-driven insert. Nothing happens unless DMUtil.IsDraftingView accepts the document.
        /// One selected panel uses the schedule source chosen in the dialog and a picked point.
        /// Several panels are laid out in rows, each from its own default template, so the dialog's
        /// source is not used for them.
        /// </summary>
        public static void Insert(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            if (!DMUtil.IsDraftingView(doc)) return;

            var dialog = new PanelScheduleInsertDialog(doc);

            if (!dialog.HasPanels)
            {
                DMUtil.MessageBox("No panels found in the current document.");
                return;
            }

            // ShowDialog returns a nullable bool. Anything other than true, including null, counts
            // as a cancel.
            if (dialog.ShowDialog() != true) return;

            var panels = dialog.SelectedPanels;
            if (panels == null || panels.Count == 0) return;

            if (panels.Count == 1)
            {
                // A single panel is placed where the user picks.
                ScheduleSource source = dialog.SelectedScheduleSource;
                if (source == null) return;

                InsertAtPickedPoint(uidoc, panels[0], source);
                return;
            }

            // The chosen order is only saved here. InsertGrid receives the panels in the order
            // SelectedPanels gives them.
            RememberInsertOrder(doc, dialog.InsertOrder);
            InsertGrid(uidoc, panels);
        }

        /// <summary>
        /// Inserts the schedules of the given panels without the selection dialog, using each
        /// panel's default template. With no panels given, the dialog is shown instead.
        /// </summary>
        public static void Insert(UIDocument uidoc, List<FamilyInstance> panels)
        {
            // With nothing passed in, the call falls back to the dialog overload, so this overload
            // can be used with or without a selection.
            if (panels == null || panels.Count == 0)
            {
                Insert(uidoc);
                return;
            }

            Document doc = uidoc.Document;
            if (!DMUtil.IsDraftingView(doc)) return;

            if (panels.Count == 1)
            {
                FamilyInstance panel = panels[0];
                if (panel == null || !panel.IsValidObject) return;

                // When no default template matches, the message is built from the same grouping
                // helpers that InsertInRows uses. templates.Count > 0 tells it whether the
                // document has no templates at all, or just none for this panel's type and
                // configuration.
                var templates = AllTemplates(doc);
                ScheduleSource source = DefaultSourceForPanel(panel, templates);
                if (source == null)
                {
                    PanelScheduleType type = PanelTemplateGrouping.TypeForPanel(panel);
                    DMUtil.MessageBox("Could not insert a schedule for " + panel.Name + ".\n\n" +
                        PanelTemplateGrouping.NoTemplateWarning(templates.Count > 0, type,
                                                                PanelTemplateGrouping.ConfigurationForPanel(panel, type)));
                    return;
                }

                InsertAtPickedPoint(uidoc, panel, source);
                return;
            }

            // Several panels skip the dialog, so no insert order is saved for them.
            InsertGrid(uidoc, panels);
        }

        /// <summary>
        /// Inserts schedules for the given panels in rows of cells, each sized to its own schedule.
        /// </summary>
        private static void InsertGrid(UIDocument uidoc, List<FamilyInstance> panels)
        {
            Document doc = uidoc.Document;
            View view = doc.ActiveView;
            XYZ origin;

            try
            {
                // Cancelling the first pick ends the command before anything is drawn or grouped.
                origin = uidoc.Selection.PickPoint("Specify insertion point of first panel schedule:");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return;
            }

            // Only the X of the second point is used; its Y is ignored. A limit left of the origin
            // does not stop drawing: the first schedule of a row is never wrapped, so each
            // schedule then gets a row of its own.
            double limitX = double.MaxValue;
            XYZ limitPoint;
            using (var enterWatch = new EnterKeyWatch())
            {
                if (DMUtil.GetSecondPoint(uidoc, origin, out limitPoint,
                                          "Specify width of the schedule layout, or press ESC / ENTER to insert as one row:",
                                          false, false) && limitPoint != null)
                {
                    limitX = limitPoint.X;
                }
            }

            var failedPanels = new List<string>();
            var lockedPanels = new List<string>();
            var blockedPanels = new List<string>();
            // Each panel's deletions, registration and temporary views run in transactions of
            // their own, and assimilating the group merges them into one undo step. The group is
            // assimilated even when some panels fail, so the schedules that were drawn stay.
            using (var tg = new TransactionGroup(doc, "Insert panel schedules"))
            {
                tg.Start();
                // Null or no longer valid panels are dropped here without a message. InsertInRows
                // relies on every item carrying a usable panel.
                var items = panels.Where(p => p != null && p.IsValidObject)
                                  .Select(p => new InsertItem { Panel = p })
                                  .ToList();

                foreach (var outcome in InsertInRows(doc, view, items, origin, limitX))
                {
                    if (outcome.Drawn) continue;

                    // Outcomes are sorted by kind. Owned by another user goes to the locked list,
                    // and a blocked existing schedule goes to the blocked list. Every other
                    // failure (no template, unsuited template, refused template) goes to the
                    // general list. Only panel names are kept, each once per list, so outcome
                    // error texts are not shown here.
                    List<string> bucket = outcome.FailureKind == InsertFailure.OwnedByOtherUser ? lockedPanels
                                        : outcome.FailureKind == InsertFailure.ScheduleNotEditable ? blockedPanels
                                        : failedPanels;
                    if (!bucket.Contains(outcome.Panel.Name)) bucket.Add(outcome.Panel.Name);
                }

                tg.Assimilate();
            }

            if (lockedPanels.Count > 0)
            {
                DMUtil.MessageBox("These panels are owned by another user, so no schedule was inserted for "
                    + "them:\n\n" + string.Join(", ", lockedPanels));
            }

            ReportSchedulesNotEditable(blockedPanels);

            if (failedPanels.Count > 0)
            {
                DMUtil.MessageBox("Could not insert a schedule for:\n\n" + string.Join(", ", failedPanels));
            }
        }

        /// <summary>Space left between two schedules, scaled to the view</summary>
        public static double LayoutPadding(Document doc, View view)
        {
            double docPadding = ElementInfo.GetDocumentInfo(doc).GetDouble("panel_schedule_padding");
            return docPadding * view.Scale;
        }

        /// <summary>
        /// Draws each panel's schedule with its own corner at the current position, wrapping to a
        /// new row whenever the next schedule would pass the limit.
        /// </summary>
        public static List<InsertOutcome> InsertInRows(Document doc, View view, IList<InsertItem> items,
                                                       XYZ origin, double limitX)
        {
            double padding = LayoutPadding(doc, view);
            var templates = AllTemplates(doc);
            var outcomes = new List<InsertOutcome>();

            // Layout cursor. rowX and rowY are the corner of the next schedule; they move right
            // along a row and downward between rows. rowHeight is the tallest schedule drawn so
            // far in the current row.
            double rowX = origin.X;
            double rowY = origin.Y;
            double rowHeight = 0;

            foreach (var item in items)
            {
                FamilyInstance panel = item.Panel;

                // A panel owned by another user is rejected before any view is built for it.
                if (!panel.IsEditable())
                {
                    outcomes.Add(InsertOutcome.Failed(panel, InsertFailure.OwnedByOtherUser,
                        panel.Name + " is owned by another user."));
                    continue;
                }

                // A pinned template is used as given; anything else falls back to the type default.
                ScheduleSource source;
                // A pinned template must match the panel's type and configuration. If it does not,
                // the item fails without falling back to the default.
                if (item.Template != null)
                {
                    string reason = UnsuitedTemplateReason(panel, item.Template);
                    if (reason != null)
                    {
                        outcomes.Add(InsertOutcome.Failed(panel, InsertFailure.TemplateDoesNotSuitPanel, reason));
                        continue;
                    }

                    source = ScheduleSource.FromTemplate(new TemplateInfo(item.Template), false);
                }
                else
                {
                    source = DefaultSourceForPanel(panel, templates);
                    if (source == null)
                    {
                        PanelScheduleType type = PanelTemplateGrouping.TypeForPanel(panel);
                        outcomes.Add(InsertOutcome.Failed(panel, InsertFailure.NoTemplate,
                            PanelTemplateGrouping.NoTemplateWarning(templates.Count > 0, type,
                                                                    PanelTemplateGrouping.ConfigurationForPanel(panel, type))));
                        continue;
                    }
                }

                // Disposing the transient view at the end of each item deletes a schedule view it
                // created from a template, so temporary views do not pile up during a long layout.
                using (var transient = TransientScheduleView.For(doc, panel, source))
                {
                    PanelScheduleTemplate psTemplate =
                        transient.View == null ? null : TryGetTemplate(doc, transient.View);
                    // A missing view and a view without a template both end up here. The
                    // transient's error text is used when it has one.
                    if (psTemplate == null)
                    {
                        outcomes.Add(InsertOutcome.Failed(panel, InsertFailure.TemplateRefused,
                            transient.Error ?? "Could not build a panel schedule for " + panel.Name + "."));
                        continue;
                    }

                    // The maker must know its width before its position can be decided.
                    PanelScheduleMaker maker = PrepareMaker(doc, transient.View, psTemplate, view);
                    double width = maker.LayoutWidth;

                    // Wrap check, worked through with origin.X 0, limitX 10, padding 1 and widths
                    // 4, 4, 4. The first goes at 0 and rowX becomes 5. The second fits (5 + 4 = 9)
                    // and rowX becomes 10. The third would reach 14, so rowX returns to 0 and rowY
                    // drops by the tallest height plus 1. The rowX > origin.X test places the
                    // first schedule of a row even when it alone is wider than the limit.
                    if (rowX > origin.X && rowX + width > limitX)
                    {
                        rowX = origin.X;
                        rowY -= rowHeight + padding;
                        rowHeight = 0;
                    }

                    XYZ scheduleOrigin = new XYZ(rowX, rowY, 0);

                    // A schedule already on the view is replaced by the new one.
                    bool redraw = FindAnchorOnView(doc, panel, view.Id) != null;
                    Element blocked = DrawAndRegister(doc, panel, transient.View, maker, view,
                                                      scheduleOrigin, transient.TemplateId);

                    // A blocked panel keeps its old schedule, and the cursor does not move, so the
                    // next schedule takes its place in the row.
                    if (blocked != null)
                    {
                        outcomes.Add(InsertOutcome.ScheduleBlocked(panel, blocked));
                        continue;
                    }

                    outcomes.Add(Succeeded(panel, maker, psTemplate, scheduleOrigin, redraw));

                    // The width comes from the maker before drawing; the height comes from what
                    // was actually drawn.
                    rowX += width + padding;
                    if (maker.DrawnHeight > rowHeight) rowHeight = maker.DrawnHeight;
                }
            }

            return outcomes;
        }

        /// <summary>
        /// Redraws the schedule of one panel on the given view at its existing insertion point,
        /// from the given template or, when none is given, from the template it was last drawn with.
        /// </summary>
        public static InsertOutcome RedrawOnView(Document doc, FamilyInstance panel, View view, ElementId templateId)
        {
            if (!panel.IsEditable())
            {
                return InsertOutcome.Failed(panel, InsertFailure.OwnedByOtherUser,
                    panel.Name + " is owned by another user.");
            }

            // The origin comes from the anchor, so a panel with no schedule on this view cannot be
            // redrawn here, and nothing is inserted instead.
            Element anchor = FindAnchorOnView(doc, panel, view.Id);
            if (anchor == null)
            {
                return InsertOutcome.Failed(panel, InsertFailure.NoScheduleOnView,
                    "Could not find the insertion point of " + panel.Name + "'s schedule on " + view.Name + ".");
            }

            DMElementInfo anchorInfo = ElementInfo.GetPanelScheduleInfo(anchor);
            XYZ origin = new XYZ(anchorInfo.GetDouble(OriginXKey), anchorInfo.GetDouble(OriginYKey), 0);
            // With no template passed in, the one the schedule was last drawn from is used. That
            // is the anchor's stored template, then the stored schedule view's template, then the
            // template of the panel's own schedule.
            if (templateId == null)
                templateId = CurrentTemplateId(doc, anchorInfo, panel);
            PanelScheduleTemplate template =
                templateId != null ? doc.GetElement(templateId) as PanelScheduleTemplate : null;
            if (template == null)
            {
                return InsertOutcome.Failed(panel, InsertFailure.NoTemplate,
                    "Nothing names a template for " + panel.Name + "'s schedule on " + view.Name + ".");
            }

            // A template that does not match the panel's type and configuration is refused.
            string unsuited = UnsuitedTemplateReason(panel, template);
            if (unsuited != null)
                return InsertOutcome.Failed(panel, InsertFailure.TemplateDoesNotSuitPanel, unsuited);

            // This always goes through the template. A new view is created from it, or an existing
            // view of the panel on that template is used.
            using (var transient = TransientScheduleView.For(doc, panel, ScheduleSource.FromTemplate(new TemplateInfo(template), false)))
            {
                if (transient.View == null)
                {
                    return InsertOutcome.Failed(panel, InsertFailure.TemplateRefused,
                        transient.Error ?? "Could not build a panel schedule for " + panel.Name + ".");
                }

                PanelScheduleTemplate viewTemplate = TryGetTemplate(doc, transient.View);
                if (viewTemplate == null)
                {
                    return InsertOutcome.Failed(panel, InsertFailure.TemplateRefused,
                        "The panel schedule view does not have a template assigned.");
                }

                PanelScheduleMaker unused;
                // The maker comes back through the out parameter and supplies the outcome's width,
                // height and element count. No transaction group is opened here;
                // SelectAndChangeTemplate wraps the call in one.
                Element blocked = InsertOrReplaceOnView(doc, panel, transient.View, viewTemplate,
                                                        view, origin, transient.TemplateId, out unused);
                if (blocked != null)
                    return InsertOutcome.ScheduleBlocked(panel, blocked);
                // ReplacedExisting is true here because an anchor on this view was found above.
                return Succeeded(panel, unused, viewTemplate, origin, true);
            }
        }

        /// <summary>
        /// FailureKind is left at its default, None, so the outcome reports Drawn.
        /// </summary>
        private static InsertOutcome Succeeded(FamilyInstance panel, PanelScheduleMaker maker,
                                               PanelScheduleTemplate template, XYZ origin, bool replaced)
        {
            return new InsertOutcome
            {
                Panel = panel,
                Origin = origin,
                Width = maker.LayoutWidth,
                Height = maker.DrawnHeight,
                Template = template,
                ReplacedExisting = replaced,
                ElementCount = maker.InsertedElements.Count
            };
        }

        /// <summary>Why a template cannot be used for the panel, or null when it can</summary>
        public static string UnsuitedTemplateReason(FamilyInstance panel, PanelScheduleTemplate template)
        {
            PanelScheduleType type = PanelTemplateGrouping.TypeForPanel(panel);
            PanelConfiguration configuration = PanelTemplateGrouping.ConfigurationForPanel(panel, type);
            var info = new TemplateInfo(template);
            if (info.Type == type && info.Configuration == configuration)
                return null;

            return panel.Name + " needs a " + PanelTemplateGrouping.TypeName(type) + " template with a "
                 + PanelTemplateGrouping.ConfigurationName(configuration) + " configuration; '" + info.Name
                 + "' is a " + PanelTemplateGrouping.TypeName(info.Type) + " template with a "
                 + PanelTemplateGrouping.ConfigurationName(info.Configuration) + " configuration.";
        }

        /// <summary>The template a panel's schedule is built from by default, if there is one</summary>
        private static ScheduleSource DefaultSourceForPanel(FamilyInstance panel,
                                                            List<TemplateInfo> templates)
        {
            TemplateInfo template = PanelTemplateGrouping.DefaultTemplate(panel, templates);
            return template == null ? null : ScheduleSource.FromTemplate(template, false);
        }

        /// <summary>
        /// Every panel schedule template, described once per run rather than opened for each panel.
        /// </summary>
        private static List<TemplateInfo> AllTemplates(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(PanelScheduleTemplate))
                .Cast<PanelScheduleTemplate>()
                .Select(t => new TemplateInfo(t))
                .ToList();
        }

        /// <summary>
        /// Keeps the chosen insert order as a document setting, so it does not have to be chosen again
        /// </summary>
        private static void RememberInsertOrder(Document doc, int order)
        {
            var docInfo = ElementInfo.GetDocumentInfo(doc);
            if (docInfo.GetInt("panel_schedule_order") == order) return;

            docInfo.SetInt("panel_schedule_order", order);
            docInfo.Save("Panel schedule insert order");
        }

        /// <summary>Inserts a single panel's schedule at a point the user picks</summary>
        private static bool InsertAtPickedPoint(UIDocument uidoc, FamilyInstance panel, ScheduleSource source)
        {
            Document doc = uidoc.Document;

            // Checked before the user is asked for a point, so a locked panel does not cost a
            // pick.
            if (!panel.IsEditable())
            {
                ReportNotEditable(doc, panel, "can be inserted");
                return true;
            }

            // For a source that is an existing view, a missing template is caught before picking.
            // A template source is checked only after its view has been built.
            if (!source.IsTemplate && TryGetTemplate(doc, source.View) == null)
            {
                DMUtil.MessageBox("The panel schedule view does not have a template assigned.");
                return true;
            }

            XYZ origin;
            try
            {
                origin = uidoc.Selection.PickPoint(
                    "Specify insertion point for " + panel.Name + " schedule:");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return false;
            }

            View view = doc.ActiveView;

            // Rolling back the group on any failure also undoes the temporary view and any
            // deletion made so far. The transient view's Dispose runs after the rollback and skips
            // a view that is no longer valid.
            using (var tg = new TransactionGroup(doc, "Insert " + panel.Name + " schedule"))
            {
                tg.Start();
                // A schedule view created here only to draw from is removed again afterwards.
                using (var transient = TransientScheduleView.For(doc, panel, source))
                {
                    if (transient.View == null)
                    {
                        tg.RollBack();
                        DMUtil.MessageBox(transient.Error ?? "Could not build a panel schedule for this panel.");
                        return true;
                    }

                    PanelScheduleTemplate template = TryGetTemplate(doc, transient.View);
                    if (template == null)
                    {
                        tg.RollBack();
                        DMUtil.MessageBox("The panel schedule view does not have a template assigned.");
                        return true;
                    }

                    Element blocked = InsertOrReplaceOnView(doc, panel, transient.View, template, view,
                                                            origin, transient.TemplateId);
                    if (blocked != null)
                    {
                        tg.RollBack();
                        ReportScheduleNotEditable(doc, panel, blocked, "can be inserted");
                        return true;
                    }
                }
                // On success, Dispose has already deleted the temporary view by this point, so its
                // removal belongs to the same undo step.
                tg.Assimilate();
            }

            return true;
        }

        /// <summary>
        /// Update command. A selection made before the command is used first. Otherwise one element
        /// is picked, and pressing Enter instead updates every schedule on the active view.
        /// </summary>
        public static void SelectAndUpdate(UIDocument uidoc)
        {
            Document doc = uidoc.Document;

            if (UpdatePreselected(uidoc))
                return;

            Element selected = DMUtil.SelectElement(
                "Select schedule to update, or press Enter to update all schedules on this view:",
                uidoc, out bool allSelected);

            if (selected == null)
            {
                if (allSelected)
                    UpdateAllOnActiveView(uidoc);
                return;
            }

            DMElementInfo scheduleInfo = ElementInfo.GetPanelScheduleInfo(selected);
            // Any marked element of a schedule can be picked, not only the anchor.
            if (!scheduleInfo.GetBool(MarkerKey))
            {
                DMUtil.MessageBox("Selected element is not part of a panel schedule.");
                return;
            }

            ElementId panelId = scheduleInfo.GetId(PanelIdKey);
            if (panelId == null || panelId == ElementId.InvalidElementId)
            {
                DMUtil.MessageBox("Could not find the panel for the selected schedule.");
                return;
            }

            var panel = doc.GetElement(panelId) as FamilyInstance;
            if (panel == null || !panel.IsValidObject)
            {
                DMUtil.MessageBox("Panel for the selected schedule is no longer valid.");
                return;
            }

            if (!panel.IsEditable())
            {
                ReportNotEditable(doc, panel, "can be updated");
                return;
            }

            using (var tg = new TransactionGroup(doc, "Update " + panel.Name + " schedule"))
            {
                tg.Start();
                // No view filter is passed, so the panel's schedules on every view are redrawn,
                // not only the one that was picked.
                Element blocked = Update(panel, nestedTransaction: true);
                // The group is kept even when a redraw was blocked, because schedules on other
                // views may have been redrawn. The blocked element is reported afterwards.
                tg.Assimilate();

                if (blocked != null)
                    ReportScheduleNotEditable(doc, panel, blocked, "can be updated");
            }
        }

        /// <summary>
        /// Change-template command for one drawn schedule. The anchor on the picked element's view
        /// is located first, and the dialog starts from the template the schedule was last drawn
        /// with. The redraw runs in a group that is rolled back when nothing is drawn.
        /// </summary>
        public static void SelectAndChangeTemplate(UIDocument uidoc)
        {
            Document doc = uidoc.Document;

            Element selected = DMUtil.SelectElement("Select schedule to change the template of:", uidoc);
            if (selected == null)
                return;

            var panel = PanelFromScheduleElement(selected);
            if (panel == null)
            {
                DMUtil.MessageBox("Selected element is not part of a panel schedule.");
                return;
            }

            if (!panel.IsEditable())
            {
                ReportNotEditable(doc, panel, "template can be updated");
                return;
            }

            // The owner view of the picked element decides which schedule is changed. Copies on
            // other views keep their template.
            var viewSched = doc.GetElement(selected.OwnerViewId) as View;
            if (viewSched == null) return;

            // The insertion point of the existing schedule must be known before anything
            // is erased: the schedule is redrawn over the top of the old one later on.
            Element anchor = FindAnchorOnView(doc, panel, viewSched.Id);
            if (anchor == null)
            {
                DMUtil.MessageBox("Could not find the insertion point for the selected schedule.");
                return;
            }

            DMElementInfo anchorInfo = ElementInfo.GetPanelScheduleInfo(anchor);
            var dlg = new PanelScheduleChangeTemplateDialog(doc, panel,
                                                            CurrentTemplateId(doc, anchorInfo, panel));
            if (!dlg.HasTemplates)
            {
                DMUtil.MessageBox("This document has no panel schedule templates.");
                return;
            }
            if (dlg.ShowDialog() != true)
                return;

            var source = dlg.SelectedScheduleSource;
            // A cancelled dialog and a source without a template both end the command without
            // changes.
            if (source?.Template == null)
                return;

            using (var tg = new TransactionGroup(doc, "Change " + panel.Name + " schedule template"))
            {
                tg.Start();
                InsertOutcome outcome = RedrawOnView(doc, panel, viewSched, source.Template.Id);

                if (!outcome.Drawn)
                {
                    // Rolling back before showing the message leaves the document as it was before
                    // the command.
                    tg.RollBack();
                    if (outcome.FailureKind == InsertFailure.ScheduleNotEditable)
                        ReportScheduleNotEditable(doc, panel, outcome.BlockedBy, "template can be updated");
                    else
                        DMUtil.MessageBox(outcome.Error);
                    return;
                }

                tg.Assimilate();
            }
        }

        /// <summary>
        /// Grouping is checked before ownership, so a grouped panel gets the ungroup advice. The
        /// owner name is looked up through worksharing, and any failure there only drops the owner
        /// line from the message.
        /// </summary>
        private static void ReportNotEditable(Document doc, FamilyInstance panel, string action)
        {
            if (panel.IsInGroup())
            {
                DMUtil.MessageBox(panel.Name + " is grouped with other elements.",
                    "It has to be ungrouped before its panel schedule " + action + ".");
                return;
            }

            string owner = "";
            try
            {
                owner = WorksharingUtils.GetWorksharingTooltipInfo(doc, panel.Id).Owner;
            }
            catch { /* owner unknown, never worth failing the command over */ }

            DMUtil.MessageBox(panel.Name + " is owned by another user.",
                "The equipment has to be borrowed before its panel schedule " + action + "."
                + (string.IsNullOrEmpty(owner) ? "" : "\n\nOwner: " + owner)
                + "\n\nAsk them to synchronize and relinquish, then run the command again.");
        }

        /// <summary>
        /// Explains why part of a drawn schedule could not be replaced: it is grouped or owned by
        /// another user.
        /// </summary>
        private static void ReportScheduleNotEditable(Document doc, FamilyInstance panel,
                                                      Element blocked, string action)
        {
            // Same order as ReportNotEditable, but about the element that blocked the redraw
            // rather than about the panel itself.
            if (blocked.IsInGroup())
            {
                DMUtil.MessageBox("Part of the " + panel.Name + " schedule on this view is grouped " +
                                  "with other elements.",
                    "It has to be ungrouped before its panel schedule " + action + ".");
                return;
            }

            string owner = "";
            try
            {
                owner = WorksharingUtils.GetWorksharingTooltipInfo(doc, blocked.Id).Owner;
            }
            catch { /* owner unknown, never worth failing the command over */ }

            DMUtil.MessageBox("Part of the " + panel.Name + " schedule on this view is owned by another " +
                              "user.",
                "The schedule's text and lines have to be borrowed before its panel schedule " + action + "."
                + (string.IsNullOrEmpty(owner) ? "" : "\n\nOwner: " + owner)
                + "\n\nAsk them to synchronize and relinquish, then run the command again.");
        }

        private static void ReportSchedulesNotEditable(List<string> panelNames)
        {
            // Nothing is shown for an empty list, so callers can call it unconditionally.
            if (panelNames.Count == 0) return;

            DMUtil.MessageBox("Part of the schedule already drawn for these panels is grouped or owned " +
                              "by another user, so it was not redrawn:\n\n" + string.Join(", ", panelNames));
        }

        /// <summary>
        /// The placed schedule corresponding to a panel on a given view (its redraw anchor)
        /// </summary>
        private static Element FindAnchorOnView(Document doc, FamilyInstance panel, ElementId viewId)
        {
            // Walks the panel's anchor list in stored order and returns the first anchor that
            // still exists and belongs to the given view. Stale ids are skipped, and a panel with
            // no list has no anchor anywhere.
            DMElementInfo info = ElementInfo.GetPanelScheduleInfo(panel);
            List<ElementId> anchorIds = info.GetIdList(AnchorIdListKey);
            if (anchorIds == null)
                return null;

            foreach (ElementId id in anchorIds)
            {
                Element el = doc.GetElement(id);
                if (el == null || !el.IsValidObject)
                    continue;
                if (el.OwnerViewId == viewId)
                    return el;
            }
            return null;
        }


        /// <summary>
        /// Template used for the next redraw of a panel's schedule, resolved from what was last drawn
        /// </summary>
        private static ElementId CurrentTemplateId(Document doc, DMElementInfo anchorInfo,
                                                   FamilyInstance panel)
        {
            // Resolution order, first match wins: the template id stored on the anchor, if it
            // still names a template; then the template of the stored schedule view; then the
            // template of the panel's schedule found through DistributionEquipmentShared. Returns
            // null when every step fails.
            ElementId templateId = StoredTemplateId(doc, anchorInfo);
            if (templateId == null)
            {
                templateId = TemplateOf(FindStoredScheduleView(doc, anchorInfo)
                             ?? DistributionEquipmentShared.FindPanelSchedule(panel));
            }

            return templateId;
        }

        /// <summary>
        /// When the selection contains panel schedule elements, updates those panels
        /// without asking the user to pick anything. Returns false for anything else,
        /// leaving the pick (and the update-all on this view prompt) to proceed as normal.
        /// </summary>
        private static bool UpdatePreselected(UIDocument uidoc)
        {
            // Selected elements are grouped as panel to set of views, so each schedule is updated
            // once however many of its elements are selected. For example, thirty text notes of
            // one schedule lead to a single update. Returns true whenever it dealt with the
            // selection, including when every selected schedule belongs to a locked panel, so no
            // pick prompt follows that message.
            Document doc = uidoc.Document;

            ICollection<ElementId> selectedIds = uidoc.Selection.GetElementIds();
            if (selectedIds == null || selectedIds.Count == 0)
                return false;

            var panels = new Dictionary<ElementId, FamilyInstance>();
            var viewsToUpdate = new Dictionary<ElementId, HashSet<ElementId>>();
            var lockedPanels = new List<string>();

            foreach (ElementId id in selectedIds)
            {
                Element el = doc.GetElement(id);

                var panel = PanelFromScheduleElement(el);
                if (panel == null)
                    continue;

                if (!panel.IsEditable())
                {
                    if (!lockedPanels.Contains(panel.Name)) lockedPanels.Add(panel.Name);
                    continue;
                }

                ElementId viewId = el.OwnerViewId;
                // An element without an owner view gives no place to redraw, so it is skipped.
                if (viewId == null || viewId == ElementId.InvalidElementId)
                    continue;

                panels[panel.Id] = panel;

                if (!viewsToUpdate.TryGetValue(panel.Id, out HashSet<ElementId> viewIds))
                {
                    viewIds = new HashSet<ElementId>();
                    viewsToUpdate[panel.Id] = viewIds;
                }
                viewIds.Add(viewId);
            }

            if (panels.Count == 0)
            {
                if (lockedPanels.Count == 0)
                    return false;

                DMUtil.MessageBox("The selected schedules belong to panels owned by another user:\n\n"
                                  + string.Join(", ", lockedPanels));
                return true;
            }

            var blockedPanels = new List<string>();
            using (var tg = new TransactionGroup(doc, "Update panel schedules"))
            {
                tg.Start();
                foreach (var kvp in panels)
                {
                    // Each update is limited to one view, so a panel's schedules on views that
                    // were not selected stay as they are.
                    foreach (ElementId viewId in viewsToUpdate[kvp.Key])
                    {
                        Element blocked = Update(kvp.Value, nestedTransaction: true, onlyViewId: viewId);
                        if (blocked != null && !blockedPanels.Contains(kvp.Value.Name))
                        {
                            blockedPanels.Add(kvp.Value.Name);
                        }
                    }
                }
                tg.Assimilate();
            }

            // The selected elements were replaced by the update, so the selection is cleared.
            uidoc.Selection.SetElementIds(new List<ElementId>());

            if (lockedPanels.Count > 0)
            {
                DMUtil.MessageBox("Could not update the schedule for:\n\n" + string.Join(", ", lockedPanels));
            }

            ReportSchedulesNotEditable(blockedPanels);

            return true;
        }

        /// <summary>
        /// Updates every panel schedule present on the active view.
        /// </summary>
        private static void UpdateAllOnActiveView(UIDocument uidoc)
        {
            // Collects the panels from the marked elements on the active view, then updates each
            // one only on that view, all in one group. Locked panels are listed after the group
            // closes.
            Document doc = uidoc.Document;
            View view = doc.ActiveView;
            if (view == null)
                return;

            var lockedPanels = new List<string>();
            var panels = PanelsWithScheduleOnView(doc, view, lockedPanels);

            if (panels.Count == 0)
            {
                // An empty result has two cases: every panel found is locked, or the view has no
                // marked schedule elements.
                DMUtil.MessageBox(lockedPanels.Count > 0
                    ? "The panel schedules on this view are owned by another user:\n\n"
                      + string.Join(", ", lockedPanels)
                    : "There are no panel schedules on this view.");
                return;
            }

            var blockedPanels = new List<string>();
            using (var tg = new TransactionGroup(doc, "Update panel schedules"))
            {
                tg.Start();
                foreach (FamilyInstance panel in panels)
                {
                    Element blocked = Update(panel, nestedTransaction: true, onlyViewId: view.Id);
                    if (blocked != null && !blockedPanels.Contains(panel.Name))
                    {
                        blockedPanels.Add(panel.Name);
                    }
                }
                tg.Assimilate();
            }

            if (lockedPanels.Count > 0)
            {
                DMUtil.MessageBox("Could not update the schedule for:\n\n" + string.Join(", ", lockedPanels));
            }

            ReportSchedulesNotEditable(blockedPanels);
        }

        /// <summary>
        /// Panels whose schedule is drawn on the given view. Placed schedule elements are
        /// found by the scheduler's marker parameters; locked panels are returned through
        /// the lockedPanels list.
        /// </summary>
        private static List<FamilyInstance> PanelsWithScheduleOnView(
            Document doc, View view, List<string> lockedPanels)
        {
            // Scans text notes and curve elements collected for the view, since only those carry
            // markers. Panel ids are deduplicated before the panel is checked, so each panel is
            // returned or listed as locked once, however many of its elements are on the view.
            ElementFilter graphics = new LogicalOrFilter(
                new ElementClassFilter(typeof(TextNote)),
                new ElementClassFilter(typeof(CurveElement)));

            var panels = new List<FamilyInstance>();
            var seenPanels = new HashSet<ElementId>();

            FilteredElementCollector schedElements = new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType()
                .WherePasses(graphics);

            foreach (Element el in schedElements)
            {
                DMElementInfo info = ElementInfo.GetElementInfoReadOnly(el);
                if (!info.GetBool(MarkerKey))
                    continue;

                ElementId panelId = info.GetId(PanelIdKey);
                if (panelId == null || panelId == ElementId.InvalidElementId)
                    continue;

                if (!seenPanels.Add(panelId))
                    continue;

                if (!(doc.GetElement(panelId) is FamilyInstance panel) || !panel.IsValidObject)
                    continue;

                if (!panel.IsEditable())
                {
                    if (!lockedPanels.Contains(panel.Name)) lockedPanels.Add(panel.Name);
                    continue;
                }

                panels.Add(panel);
            }

            return panels;
        }

        /// <summary>
        /// Updates the drawn panel schedule of the given panel.
        /// Returns the first element that blocked a redraw, or null.
        /// </summary>
        public static Element Update(FamilyInstance panel, bool nestedTransaction = false,
                                     ElementId onlyViewId = null)
        {
            // Redraws each of the panel's schedules at its stored origin, optionally limited to
            // one view. Null is returned both when all went well and when the panel is invalid,
            // locked or has no anchors, so null does not prove that anything was redrawn.
            if (panel == null || !panel.IsValidObject)
                return null;

            if (!panel.IsEditable())
                return null;

            Document doc = panel.Document;
            DMElementInfo panelInfo = ElementInfo.GetPanelScheduleInfo(panel);
            List<ElementId> anchorIds = panelInfo.GetIdList(AnchorIdListKey);

            if (anchorIds == null || anchorIds.Count == 0)
                return null;

            // Take a snapshot before redrawing, because the anchor list from updating the first
            // schedule would affect the list that is iterated afterwards.
            anchorIds = anchorIds.ToList();

            Element newAnchor = null;

            foreach (ElementId anchorId in anchorIds)
            {
                Element anchor = doc.GetElement(anchorId);
                if (anchor == null || !anchor.IsValidObject)
                    continue;

                View view = doc.GetElement(anchor.OwnerViewId) as View;
                if (view == null)
                    continue;

                // With onlyViewId set, anchors on other views are skipped.
                if (onlyViewId != null && view.Id != onlyViewId)
                    continue;

                DMElementInfo anchorInfo = ElementInfo.GetPanelScheduleInfo(anchor);
                XYZ origin = new XYZ(anchorInfo.GetDouble(OriginXKey), anchorInfo.GetDouble(OriginYKey), 0);

                // Disposing at the end of each anchor deletes a view that the reopen created from
                // a template.
                using (var transient = ReopenScheduleView(doc, anchorInfo, panel))
                {
                    // Anchors whose schedule view or template can no longer be found are skipped
                    // silently.
                    if (transient.View == null)
                        continue;

                    PanelScheduleTemplate template = TryGetTemplate(doc, transient.View);
                    if (template == null)
                        continue;

                    Element result;
                    // With nestedTransaction set, the caller's group holds the work. Otherwise
                    // each anchor gets a group of its own that is rolled back on any exception,
                    // which is rethrown, leaving that view's old schedule in place.
                    if (nestedTransaction)
                    {
                        result = InsertOrReplaceOnView(doc, panel, transient.View, template, view,
                                                       origin, transient.TemplateId);
                    }
                    else
                    {
                        using (var tg = new TransactionGroup(doc, "Update " + panel.Name + " schedule"))
                        {
                            tg.Start();
                            try
                            {
                                result = InsertOrReplaceOnView(doc, panel, transient.View, template, view,
                                                               origin, transient.TemplateId);
                                tg.Assimilate();
                            }
                            catch
                            {
                                tg.RollBack();
                                throw;
                            }
                        }
                    }

                    // Only the first blocking element is kept. Later ones are dropped, and the
                    // remaining views are still processed.
                    if (newAnchor == null)
                        newAnchor = result;
                }
            }

            return newAnchor;
        }

        /// <summary>
        /// The schedule view the panel's schedule is rebuilt from, built from the stored template
        /// where there is one, otherwise from the stored or the panel's own schedule view
        /// </summary>
        private static TransientScheduleView ReopenScheduleView(Document doc, DMElementInfo anchorInfo,
                                                                FamilyInstance panel)
        {
            // Order: the anchor's stored template if it still exists, else the template of the
            // stored view or, failing that, the panel's own schedule. Any template found leads to
            // a fresh view built from it. Only when no template is known is the view itself read,
            // and it is not deleted afterwards. With neither, the result has no view and Update
            // skips the anchor.
            PanelScheduleView stored = FindStoredScheduleView(doc, anchorInfo);
            PanelScheduleView view = stored ?? DistributionEquipmentShared.FindPanelSchedule(panel);

            ElementId templateId = StoredTemplateId(doc, anchorInfo) ?? TemplateOf(view);
            if (templateId != null)
                return TransientScheduleView.FromTemplate(doc, panel, templateId);
            if (view != null)
                return TransientScheduleView.For(doc, panel, ScheduleSource.FromView(view));
            return TransientScheduleView.None(doc);
        }

        /// <summary>Template named by the anchor, provided it still exists</summary>
        private static ElementId StoredTemplateId(Document doc, DMElementInfo anchorInfo)
        {
            // Null when the key is missing or invalid, or when the element it names is gone or is
            // not a panel schedule template.
            ElementId id = anchorInfo.GetId(ScheduleTemplateIdKey);
            if (id == null || id == ElementId.InvalidElementId)
                return null;

            return doc.GetElement(id) is PanelScheduleTemplate ? id : null;
        }

        /// <summary>The template a placed view names, or null when it has been detached or lost</summary>
        private static ElementId TemplateOf(PanelScheduleView psv)
        {
            if (psv == null || !psv.IsValidObject) return null;

            // An exception from GetTemplate counts as no template, as does an invalid id.
            ElementId id = null;
            try { id = psv.GetTemplate(); }
            catch { }

            return id != null && id != ElementId.InvalidElementId ? id : null;
        }

        /// <summary>
        /// Schedule drawing elements, grouped by the views the schedule is drawn on.
        /// </summary>
        public static List<KeyValuePair<View, List<Element>>> DrawnScheduleElements(FamilyInstance panel)
        {
            // One entry per distinct view that holds a valid anchor, in the order of the panel's
            // anchor list. Each entry holds the panel's marked text notes and lines on that view,
            // or just the anchor when none are found, so no entry is empty.
            var result = new List<KeyValuePair<View, List<Element>>>();
            if (panel == null || !panel.IsValidObject)
                return result;

            Document doc = panel.Document;
            List<ElementId> anchorIds = ElementInfo.GetElementInfoReadOnly(panel)
                                                   .GetIdList(AnchorIdListKey);
            if (anchorIds == null)
                return result;

            var seenViews = new HashSet<ElementId>();

            foreach (ElementId anchorId in anchorIds)
            {
                Element anchor = doc.GetElement(anchorId);
                if (anchor == null || !anchor.IsValidObject)
                    continue;

                // The view id is recorded before the view is resolved, so an id that does not
                // resolve to a View is not looked up again for later anchors.
                if (!seenViews.Add(anchor.OwnerViewId))
                    continue;

                View view = doc.GetElement(anchor.OwnerViewId) as View;
                if (view == null)
                    continue;

                ElementFilter graphics = new LogicalOrFilter(
                    new ElementClassFilter(typeof(TextNote)),
                    new ElementClassFilter(typeof(CurveElement)));

                var elements = new List<Element>();
                FilteredElementCollector onView = new FilteredElementCollector(doc, view.Id)
                    .WhereElementIsNotElementType()
                    .WherePasses(graphics);

                foreach (Element el in onView)
                {
                    DMElementInfo info = ElementInfo.GetElementInfoReadOnly(el);
                    if (info.GetBool(MarkerKey) && info.GetId(PanelIdKey) == panel.Id)
                    {
                        elements.Add(el);
                    }
                }

                if (elements.Count == 0)
                    elements.Add(anchor);

                result.Add(new KeyValuePair<View, List<Element>>(view, elements));
            }

            return result;
        }

        /// <summary>
        /// Every panel schedule drawn in the document, where its graphics sit and which
        /// template it was drawn from.
        /// </summary>
        public static List<DrawnSchedule> DrawnSchedules(Document doc)
        {
            // One entry per valid anchor of every electrical equipment instance in the document,
            // not one per panel. TemplateId follows the anchor's stored template, then the
            // template of the stored or the panel's schedule view, and may be null.
            var result = new List<DrawnSchedule>();

            foreach (FamilyInstance panel in new FilteredElementCollector(doc)
                         .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                         .OfClass(typeof(FamilyInstance))
                         .Cast<FamilyInstance>())
            {
                List<ElementId> anchorIds = ElementInfo.GetElementInfoReadOnly(panel)
                                                       .GetIdList(AnchorIdListKey);
                if (anchorIds == null)
                    continue;

                foreach (ElementId anchorId in anchorIds)
                {
                    Element anchor = doc.GetElement(anchorId);
                    if (anchor == null || !anchor.IsValidObject)
                        continue;

                    if (!(doc.GetElement(anchor.OwnerViewId) is View view))
                        continue;

                    DMElementInfo anchorInfo = ElementInfo.GetElementInfoReadOnly(anchor);
                    PanelScheduleView stored = FindStoredScheduleView(doc, anchorInfo)
                                               ?? DistributionEquipmentShared.FindPanelSchedule(panel);

                    result.Add(new DrawnSchedule
                    {
                        Panel = panel,
                        View = view,
                        TemplateId = StoredTemplateId(doc, anchorInfo) ?? TemplateOf(stored),
                        Origin = new XYZ(anchorInfo.GetDouble(OriginXKey),
                                         anchorInfo.GetDouble(OriginYKey), 0)
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Updates the drawn panel schedules of the given panels anywhere in the document
        /// </summary>
        public static void Update(IList<FamilyInstance> panels)
        {
            if (panels == null)
                return;

            // All panels are updated in one transaction group, on the document of the first valid
            // panel. Each panel is updated without the nested flag, so every anchor gets an inner
            // group of its own. Locked panels are skipped silently, an exception from one panel
            // skips only that panel, and blocking elements are handed to NotModifiableSingleton
            // instead of being shown.
            Document doc = panels.FirstOrDefault(p => p != null && p.IsValidObject)?.Document;
            if (doc == null)
                return;

            using (var tg = new TransactionGroup(doc, "Update panel schedules"))
            {
                tg.Start();
                foreach (FamilyInstance panel in panels)
                {
                    if (panel == null || !panel.IsValidObject)
                        continue;

                    if (!panel.IsEditable())
                        continue;

                    try
                    {
                        Element blocked = Update(panel);
                        if (blocked != null)
                            NotModifiableSingleton.Instance.AddElement(blocked);
                    }
                    catch (Exception)
                    {
                        // One panel failing should not stop the others.
                        continue;
                    }
                }
                tg.Assimilate();
            }
        }

        /// <summary>
        /// The placed schedule element's panel, or null for anything else, including a placed
        /// schedule whose panel has since been deleted
        /// </summary>
        public static FamilyInstance PanelFromScheduleElement(Element e)
        {
            if (e == null || !e.IsValidObject)
                return null;

            // Any marked element of a schedule qualifies, anchor or not.
            DMElementInfo info = ElementInfo.GetElementInfoReadOnly(e);
            if (!info.GetBool(MarkerKey))
                return null;

            ElementId panelId = info.GetId(PanelIdKey);
            if (panelId == null || panelId == ElementId.InvalidElementId)
                return null;

            var panel = e.Document.GetElement(panelId) as FamilyInstance;
            return panel != null && panel.IsValidObject ? panel : null;
        }

        private static PanelScheduleView FindStoredScheduleView(Document doc, DMElementInfo anchorInfo)
        {
            // Null when the anchor names no view or the view no longer exists. The second case
            // also covers a temporary view that was deleted after drawing.
            ElementId viewId = anchorInfo.GetId(ScheduleViewIdKey);
            if (viewId == null || viewId == ElementId.InvalidElementId)
                return null;

            var view = doc.GetElement(viewId) as PanelScheduleView;
            return view != null && view.IsValidObject ? view : null;
        }

        /// <summary>
        /// Inserts or replaces schedule of the given panel on the given view.
        /// psv and template identify the schedule view and the panel schedule template that draw
        /// the elements; both are stored on the anchor.
        /// </summary>
        private static Element InsertOrReplaceOnView(Document doc, FamilyInstance panel,
                                                     PanelScheduleView psv, PanelScheduleTemplate template,
                                                     View view, XYZ origin, ElementId sourceTemplateId)
        {
            // Overload for callers that do not need the maker back.
            PanelScheduleMaker unused;
            return InsertOrReplaceOnView(doc, panel, psv, template, view, origin, sourceTemplateId, out unused);
        }

        private static Element InsertOrReplaceOnView(Document doc, FamilyInstance panel,
                                                     PanelScheduleView psv, PanelScheduleTemplate template,
                                                     View view, XYZ origin, ElementId sourceTemplateId,
                                                     out PanelScheduleMaker maker)
        {
            maker = PrepareMaker(doc, psv, template, view);
            return DrawAndRegister(doc, panel, psv, maker, view, origin, sourceTemplateId);
        }

        private static PanelScheduleMaker PrepareMaker(Document doc, PanelScheduleView psv,
                                                       PanelScheduleTemplate template, View view)
        {
            // Build runs here, before any origin is set. InsertInRows reads LayoutWidth between
            // this call and the drawing to choose the position.
            var maker = new PanelScheduleMaker(doc, view, psv, template);
            maker.Build();
            return maker;
        }

        private static Element DrawAndRegister(Document doc, FamilyInstance panel, PanelScheduleView psv,
                                               PanelScheduleMaker maker, View view, XYZ origin,
                                               ElementId sourceTemplateId)
        {
            // If the old schedule cannot be removed, nothing is drawn and the old one stays as it
            // was. Otherwise the origin is set, the maker draws, and the drawn elements are
            // registered, the first of them becoming the anchor.
            Element blocked = DeleteExistingSchedule(doc, view, panel);
            if (blocked != null)
                return blocked;

            maker.Origin = origin;
            maker.Draw();

            RegisterScheduleElements(doc, panel, psv, origin, maker.InsertedElements, sourceTemplateId);
            return null;
        }

        /// <summary>
        /// Deletes any schedule of the given panel on the given view.
        /// Returns the element that blocked the deletion because it could not be edited, or null when
        /// nothing was in the way.
        /// </summary>
        private static Element DeleteExistingSchedule(Document doc, View view, FamilyInstance panel)
        {
            ElementId panelId = panel.Id;
            var toDelete = new List<ElementId>();

            // Only text notes and lines carry the scheduler's markers.
            ElementFilter graphics = new LogicalOrFilter(
                new ElementClassFilter(typeof(TextNote)),
                new ElementClassFilter(typeof(CurveElement)));

            FilteredElementCollector schedElements = new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType()
                .WherePasses(graphics);

            foreach (Element el in schedElements)
            {
                DMElementInfo info = ElementInfo.GetPanelScheduleInfo(el);
                // Matched by marker and panel id, so schedules of other panels on the same view
                // are left alone.
                if (info.GetBool(MarkerKey) && info.GetId(PanelIdKey) == panelId)
                {
                    toDelete.Add(el.Id);
                }
            }

            if (toDelete.Count == 0)
                return null;

            // A grouped element, or one that cannot be checked out, blocks the deletion before
            // the transaction opens.
            Element blocked = FirstNotEditable(doc, toDelete);
            if (blocked != null)
                return blocked;

            using (var tr = new Transaction(doc, "Delete existing panel schedule"))
            {
                tr.Start();

                DMElementInfo panelInfo = ElementInfo.GetPanelScheduleInfo(panel);
                // Every deleted id is removed from the panel's anchor list, anchor or not, so the
                // anchor on this view is dropped whichever drawn element it was. The panel info is
                // saved in the same transaction as the deletion.
                foreach (ElementId deletedId in toDelete)
                {
                    panelInfo.RemoveIdList(AnchorIdListKey, deletedId);
                }
                panelInfo.SaveDuringTransaction();

                doc.Delete(toDelete);
                tr.Commit();
            }

            return null;
        }

        /// <summary>The first element the deletions would hit that cannot be edited, or null</summary>
        private static Element FirstNotEditable(Document doc, List<ElementId> ids)
        {
            // Grouped elements are checked first and are reported before anything else. In a
            // document that is not workshared nothing else can block. Otherwise the ids are
            // checked out, and the first id in list order that is not among those returned is
            // reported.
            foreach (ElementId id in ids)
            {
                Element e = doc.GetElement(id);
                if (e != null && e.IsInGroup())
                    return e;
            }

            if (!doc.IsWorkshared)
                return null;

            // Checking the elements out also reports which of them could not be taken.
            var held = new HashSet<ElementId>(WorksharingUtils.CheckoutElements(doc, ids));
            ElementId notHeld = ids.FirstOrDefault(id => !held.Contains(id));
            return notHeld == null ? null : doc.GetElement(notHeld);
        }

        private static void RegisterScheduleElements(Document doc, FamilyInstance panel,
                                                     PanelScheduleView psv, XYZ origin,
                                                     List<Element> elements, ElementId sourceTemplateId)
        {
            // The first element in the list becomes the anchor. Every valid element gets the
            // marker and the panel id. The anchor also gets the origin, the schedule view id and,
            // when valid, the template id, and the panel records the anchor id. An empty list
            // registers nothing, so that schedule has no anchor and later updates cannot find it.
            if (elements == null || elements.Count == 0)
                return;

            using (var tr = new Transaction(doc, "Register panel schedule"))
            {
                tr.Start();

                Element anchor = elements[0];
                ElementId panelId = panel.Id;

                foreach (Element el in elements)
                {
                    if (el == null || !el.IsValidObject) continue;

                    DMElementInfo info = ElementInfo.GetPanelScheduleInfo(el);
                    info.SetBool(MarkerKey, true);
                    info.SetId(PanelIdKey, panelId);

                    if (el.Id == anchor.Id)
                    {
                        info.SetDouble(OriginXKey, origin.X);
                        info.SetDouble(OriginYKey, origin.Y);
                        info.SetId(ScheduleViewIdKey, psv.Id);
                        if (sourceTemplateId != null && sourceTemplateId != ElementId.InvalidElementId)
                        {
                            info.SetId(ScheduleTemplateIdKey, sourceTemplateId);
                        }
                    }

                    info.SaveDuringTransaction();
                }

                DMElementInfo panelInfo = ElementInfo.GetPanelScheduleInfo(panel);
                panelInfo.SetIdList(AnchorIdListKey, anchor.Id);
                panelInfo.SaveDuringTransaction();

                tr.Commit();
            }
        }

        private static PanelScheduleTemplate TryGetTemplate(Document doc, PanelScheduleView psv)
        {
            // Unlike TemplateOf, a failure from GetTemplate is not caught here. Returns null when
            // the view has no template or the id does not name a panel schedule template.
            ElementId templateId = psv.GetTemplate();
            if (templateId == null || templateId == ElementId.InvalidElementId)
                return null;
            return doc.GetElement(templateId) as PanelScheduleTemplate;
        }

        /// <summary>
        /// One entry of an InsertInRows layout: the panel, plus an optional template pinned to it.
        /// </summary>
        public sealed class InsertItem
        {
            public FamilyInstance Panel { get; set; }

            /// <summary>
            /// The panel schedule template to build the schedule from. Null builds it from the
            /// panel's default template.
            /// </summary>
            public PanelScheduleTemplate Template { get; set; }
        }

        /// <summary>How a panel's schedule was left after one pass over a layout</summary>
        public sealed class InsertOutcome
        {
            public FamilyInstance Panel { get; set; }

            /// <summary>
            /// Derived from FailureKind alone; Error, BlockedBy and the layout fields do not affect
            /// it.
            /// </summary>
            public bool Drawn => FailureKind == InsertFailure.None;

            /// <summary>Why the schedule was not drawn; None when it was.</summary>
            public InsertFailure FailureKind { get; set; }

            /// <summary>A legible reason, when the schedule was not drawn</summary>
            public string Error { get; set; }

            /// <summary>
            /// Origin, Width, Height, Template, ReplacedExisting and ElementCount are only set for
            /// drawn schedules.
            /// </summary>
            public XYZ Origin { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }

            public PanelScheduleTemplate Template { get; set; }
            public bool ReplacedExisting { get; set; }
            public int ElementCount { get; set; }

            /// <summary>The element that could not be taken out or drawn over</summary>
            public Element BlockedBy { get; set; }

            internal static InsertOutcome Failed(FamilyInstance panel, InsertFailure kind, string error)
            {
                return new InsertOutcome { Panel = panel, FailureKind = kind, Error = error };
            }

            /// <summary>
            /// Part of an existing schedule could not be drawn over, so that schedule was left as it was.
            /// </summary>
            internal static InsertOutcome ScheduleBlocked(FamilyInstance panel, Element blocked)
            {
                return new InsertOutcome
                {
                    Panel = panel,
                    FailureKind = InsertFailure.ScheduleNotEditable,
                    BlockedBy = blocked,
                    Error = "Part of " + panel.Name + "'s schedule on this view is grouped or owned by "
                          + "another user, so it was not redrawn."
                };
            }
        }

        public enum InsertFailure
        {
            /// <summary>
            /// None must stay the default value, because successful outcomes leave FailureKind
            /// unset and rely on it reading as None.
            /// </summary>
            None,
            OwnedByOtherUser,
            NoTemplate,
            TemplateDoesNotSuitPanel,
            TemplateRefused,
            NoScheduleOnView,
            ScheduleNotEditable
        }

        /// <summary>
        /// A panel schedule view used only to draw from. A view created for it is deleted again
        /// when it is disposed.
        /// </summary>
        private sealed class TransientScheduleView : System.IDisposable
        {
            private readonly Document _doc;
            /// <summary>
            /// True only for a view this object created from a template. Dispose deletes nothing
            /// else, so views that already existed are never removed.
            /// </summary>
            private readonly bool _owned;

            private TransientScheduleView(Document doc, PanelScheduleView view, ElementId templateId,
                                          bool owned, string error)
            {
                _doc = doc;
                _owned = owned;

                View = view;
                TemplateId = templateId;
                Error = error;
            }

            /// <summary>Null when nothing could be drawn from the source</summary>
            public PanelScheduleView View { get; }

            /// <summary>The template the view was drawn from, which may be unnamed</summary>
            public ElementId TemplateId { get; }

            /// <summary>A legible reason, when there is no view</summary>
            public string Error { get; }

            public static TransientScheduleView None(Document doc)
            {
                // Neither a view nor an error. Callers then fall back to their own message or skip
                // the schedule.
                return new TransientScheduleView(doc, null, null, false, null);
            }

            public static TransientScheduleView For(Document doc, FamilyInstance panel, ScheduleSource source)
            {
                // An existing view is wrapped as it is, with no template id, so a schedule drawn
                // from it stores no template on its anchor.
                if (!source.IsTemplate)
                {
                    // An existing schedule is owned by the user and is only ever read here.
                    return new TransientScheduleView(doc, source.View, null, false, null);
                }

                return FromTemplate(doc, panel, source.Template.Id);
            }

            /// <summary>
            /// An existing schedule of the panel built on the given template, used when a new one
            /// cannot be created.
            /// </summary>
            private static PanelScheduleView FindViewOnTemplate(Document doc, FamilyInstance panel,
                                                                ElementId templateId)
            {
                foreach (PanelScheduleView psv in new FilteredElementCollector(doc)
                             .OfClass(typeof(PanelScheduleView))
                             .Cast<PanelScheduleView>())
                {
                    // View templates and views flagged as panel schedule templates are skipped.
                    // The first view the collector yields that targets this panel and uses exactly
                    // this template is returned.
                    if (psv.IsTemplate)
                        continue;

                    bool becameTemplate = false;
                    try { becameTemplate = psv.IsPanelScheduleTemplate(); }
                    catch { /* the flag cannot be read, which costs nothing here */ }
                    if (becameTemplate)
                        continue;

                    if (psv.TargetId != panel.Id)
                        continue;

                    ElementId usesTemplate = null;
                    try { usesTemplate = psv.GetTemplate(); }
                    catch { }

                    if (usesTemplate != null && usesTemplate == templateId)
                        return psv;
                }

                return null;
            }

            /// <summary>
            /// Creates a schedule view of the panel from the template, falling back to an existing
            /// one on the same template; the result keeps the template that was asked for.
            /// </summary>
            public static TransientScheduleView FromTemplate(Document doc, FamilyInstance panel,
                                                             ElementId templateId)
            {
                PanelScheduleView view = null;
                string error = null;

                // Creation runs in its own transaction, committed only when a view came back. An
                // exception is turned into the error text.
                using (var tr = new Transaction(doc, "Build panel schedule from template"))
                {
                    tr.Start();
                    try
                    {
                        view = PanelScheduleView.CreateInstanceView(doc, templateId, panel.Id);
                    }
                    catch (Exception e)
                    {
                        error = "Revit could not build a schedule for " + panel.Name
                              + " from that template:\n\n" + e.Message;
                    }

                    if (view == null) tr.RollBack();
                    else tr.Commit();
                }

                if (view != null)
                    return new TransientScheduleView(doc, view, templateId, true, null);

                // The fallback view is not owned, so Dispose leaves it in place.
                PanelScheduleView existing = FindViewOnTemplate(doc, panel, templateId);
                if (existing != null)
                    return new TransientScheduleView(doc, existing, templateId, false, null);

                // The error can still be null when creation returned nothing without throwing;
                // callers then use a generic message.
                return new TransientScheduleView(doc, null, templateId, false, error);
            }

            public void Dispose()
            {
                // Deletes only an owned view that still exists, in its own transaction. A failed
                // delete is ignored and the transaction is still committed.
                if (!_owned || View == null || !View.IsValidObject)
                    return;

                using (var tr = new Transaction(_doc, "Remove temporary panel schedule"))
                {
                    tr.Start();
                    try { _doc.Delete(View.Id); }
                    catch { /* leaving a hidden unused view behind is harmless */ }
                    tr.Commit();
                }
            }
        }

        /// <summary>The schedule drawn for a panel, wherever it was drawn</summary>
        public sealed class DrawnSchedule
        {
            public FamilyInstance Panel { get; set; }
            public View View { get; set; }
            public ElementId TemplateId { get; set; }
            public XYZ Origin { get; set; }
        }
    }
}
