/*
 * Checks every argument before any Revit work, then, inside the RevitDispatcher callback, resolves
 * each panel and its optional template, optionally sorts them by panel name, and draws them inside
 * one transaction group. Without an origin, panels already drawn on the target view are redrawn in
 * place and the rest are laid out in rows starting below the view's existing content; with an
 * origin, every panel goes through the row layout. Each outcome is tagged with its source (inPlace
 * or layout). The group is assimilated only when at least one schedule was drawn, and it is rolled
 * back if none was or if a step throws before that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.PanelScheduleMakerNS;
using Newtonsoft.Json.Linq;
using DMExt = ZallaNix.Utilities.Extensions.DmExtensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Draws several panel schedules in one call (edit_panel_schedules,
    /// op = "insert"): each panel gets its own schedule, laid out in rows
    /// from the given origin or below the existing content of the view.
    /// A panel already drawn on the target view is redrawn in place, unmoved.
    /// </summary>
    internal static class InsertPanelSchedulesTool
    {
        /// <summary>
        /// Upper bound on the panels array; a 201-entry array is refused before any Revit work is
        /// queued.
        /// </summary>
        private const int MaxPanels = 200;

        /// <summary>
        /// One parsed panels[] entry; TemplateId stays null when templateId is omitted, which means
        /// the panel's default template is used.
        /// </summary>
        private sealed class Request
        {
            public long PanelId;
            public long? TemplateId;
        }

        /// <summary>
        /// All argument checks happen before RunAsync, so malformed input is rejected without
        /// touching the document.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

            var panelsToken = args["panels"] as JArray;
            // The 'as JArray' cast yields null for a non-array value, so a missing, non-array or
            // empty panels value all fail with the same message.
            if (panelsToken == null || panelsToken.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "panels is required: [{panelId, templateId?}, ...].");
            if (panelsToken.Count > MaxPanels)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"panels: at most {MaxPanels} per call.");

            var requests = new List<Request>();
            for (int k = 0; k < panelsToken.Count; k++)
            {
                // A non-object entry, such as a bare number, fails here, and the message names its
                // index, e.g. panels[2].
                var item = panelsToken[k] as JObject
                    ?? throw new McpException(McpErrorCodes.InvalidParams, $"panels[{k}] must be an object " +
                        "{panelId, templateId?}.");
                // Value<long?> gives null for an absent or JSON-null panelId.
                long? panelId = item.Value<long?>("panelId");
                if (panelId == null)
                    throw new McpException(McpErrorCodes.InvalidParams, $"panels[{k}].panelId is required.");
                // The duplicate check scans the earlier entries, so the second occurrence is the
                // one reported, with its own index.
                if (requests.Any(r => r.PanelId == panelId.Value))
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"panels[{k}]: panel {panelId.Value} is listed twice. A panel " +
                        "has one schedule per view.");
                requests.Add(new Request
                {
                    PanelId = panelId.Value,
                    TemplateId = item.Value<long?>("templateId"),
                });
            }

            long? viewId = args.Value<long?>("viewId");
            XYZ origin = ArgParse.ReadPoint(args["origin"] as JObject, "origin");
            // The row width is either a model length (rowWidth, in feet or meters) or a paper
            // length; giving both is refused.
            double? rowWidthFeet = ArgParse.ReadNamedLength(args, "rowWidth");
            double? rowWidthPaper = McpUnits.ReadPaper(args, "rowWidthPaper");
            if (rowWidthFeet != null && rowWidthPaper != null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Pass rowWidth (rowWidthFeet / rowWidthMeters) OR rowWidthPaperInches / " +
                    "rowWidthPaperMm, not both.");
            // The ?? chain tests whichever width was given; with neither, the literal 1 passes, so
            // omitting both is allowed and later means a single row.
            if ((rowWidthFeet ?? rowWidthPaper ?? 1) <= 0)
                throw new McpException(McpErrorCodes.InvalidParams, "The row width must be positive.");
            // Only the two exact lowercase strings are accepted; "Alphabetical" is refused.
            string order = args.Value<string>("order") ?? "given";
            if (order != "given" && order != "alphabetical")
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"order '{order}' is not an order. Use given or alphabetical.");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                var doc = uidoc.Document;
                var view = PanelScheduleShared.RequireDraftingView(uidoc, viewId);

                var panels = new List<PanelScheduleMakerOperations.InsertItem>();
                for (int k = 0; k < requests.Count; k++)
                {
                    // Every panel and template is resolved and checked before the transaction
                    // group opens, so a bad id or an unsuited template aborts the call with
                    // nothing changed.
                    var panel = PanelScheduleShared.RequirePanel(doc, requests[k].PanelId,
                        $"panels[{k}].panelId");
                    PanelScheduleTemplate template = null;
                    if (requests[k].TemplateId != null)
                    {
                        template = PanelScheduleTemplateShared.RequireTemplate(doc,
                            requests[k].TemplateId.Value, $"panels[{k}].templateId");
                        // UnsuitedTemplateReason returns null when the template fits the panel;
                        // otherwise its sentence is placed at the start of the error message.
                        string why =
                            PanelScheduleMakerOperations.UnsuitedTemplateReason(panel, template);
                        if (why != null)
                            throw new McpException(McpErrorCodes.InvalidParams,
                                $"panels[{k}]: {why} describe_panel_schedule_templates lists " +
                                "the templates with their scheduleType and configuration; " +
                                "omit templateId to use the panel's default.",
                                new JObject
                                {
                                    ["kind"] = "TemplateDoesNotSuitPanel",
                                    ["panelId"] = requests[k].PanelId,
                                    ["templateId"] = requests[k].TemplateId.Value
                                });
                    }
                    panels.Add(new PanelScheduleMakerOperations.InsertItem
                    {
                        Panel = panel,
                        Template = template
                    });
                }
                // OrderBy is a stable sort, so panels whose names compare equal keep their given
                // order.
                if (order == "alphabetical")
                    panels = panels.OrderBy(
                        x => x.Panel, Comparer<FamilyInstance>.Create(
                            DistributionEquipment.ComparePanelNames)).ToList();

                // The scopes and the transaction group are disposed in reverse order on every exit
                // path, including the throws below.
                using (new DMUtil.WorkeshareCaches())
                using (var writeScope = new McpWriteScope(uiapp,
                    1))
                using (var tgr = new TransactionGroup(doc, "Insert panel schedules"))
                {
                    tgr.Start();
                    try
                    {
                        var results =
                            new List<(PanelScheduleMakerOperations.InsertOutcome outcome,
                                      string source)>();

                        // With an explicit origin, every panel goes through the row layout, even
                        // one already drawn on this view.
                        List<PanelScheduleMakerOperations.InsertItem> toLayOut = panels;
                        string originSource = "given";
                        if (origin == null)
                        {
                            // Panels already drawn on this view are redrawn in
                            // place; the rest form a new block below everything
                            // on the view.
                            var drawnHere = new HashSet<long>(
                                PanelScheduleMakerOperations.DrawnSchedules(doc)
                                    .Where(x => x.View.Id == view.Id)
                                    .Select(x => DMExt.GetIdValue(x.Panel.Id)));
                            // Ids are compared as raw values from GetIdValue, so both the split
                            // here and the set built above use the same key.
                            toLayOut = panels.Where(x =>
                                !drawnHere.Contains(DMExt.GetIdValue(x.Panel.Id))).ToList();
                            // In-place redraws pass the requested template id, or null when none
                            // was named, and their outcomes are recorded before the layout
                            // outcomes.
                            foreach (var item in panels.Where(x =>
                                drawnHere.Contains(DMExt.GetIdValue(x.Panel.Id))))
                                results.Add((PanelScheduleMakerOperations.RedrawOnView(
                                    doc, item.Panel, view, item.Template?.Id), "inPlace"));

                            // The new block starts below all content on the view, offset by the
                            // layout padding; wasEmpty decides which originSource is reported.
                            origin = PanelScheduleShared.BelowExistingContent(doc, view,
                                PanelScheduleMakerOperations.LayoutPadding(doc, view),
                                out bool wasEmpty);
                            originSource = wasEmpty ? "emptyView" : "belowExistingContent";
                        }

                        // maxWidth is the X coordinate at which a row wraps. Paper inches are
                        // converted to model feet through the view scale: 10 paper inches at scale
                        // 96 give 10 / 12 * 96 = 80 feet to the right of origin.X. With no width,
                        // double.MaxValue keeps everything on one row.
                        double maxWidth =
                            rowWidthFeet != null ? origin.X + rowWidthFeet.Value :
                            rowWidthPaper != null
                                ? origin.X + rowWidthPaper.Value / MepCurveShared.InchesPerFoot * view.Scale
                                : double.MaxValue;   // one row
                        // The layout is skipped when every requested panel was redrawn in place.
                        if (toLayOut.Count > 0)
                            foreach (var o in PanelScheduleMakerOperations.InsertInRows(
                                doc, view, toLayOut, origin, maxWidth))
                                results.Add((o, "layout"));

                        // Drawn splits the outcomes; failures from both the in-place redraws and
                        // the layout end up in one list.
                        var drawnOnes = results.Where(o => o.outcome.Drawn).ToList();
                        var failed = results.Where(o => !o.outcome.Drawn).ToList();
                        // Throwing here reaches the McpException catch below, which rolls the
                        // whole group back; the failed outcomes travel in the error data.
                        if (drawnOnes.Count == 0)
                            throw new McpException(McpErrorCodes.StateConflict,
                                "No schedule could be drawn; nothing was changed.",
                                new JObject
                                {
                                    ["kind"] = "NothingInserted",
                                    ["failed"] = new JArray(failed.Select(o =>
                                        PanelScheduleShared.OutcomeJson(
                                            o.outcome, view, o.source)))
                                });

                        // Assimilate merges the group's transactions into one undo step, so a
                        // partial success keeps the schedules that were drawn.
                        tgr.Assimilate();
                        // The extents cover only the drawn outcomes; failed ones do not widen
                        // them.
                        var result = new JObject
                        {
                            ["viewId"] = DMExt.GetIdValue(view.Id),
                            ["viewName"] = view.Name,
                            ["viewScale"] = view.Scale,
                            ["originSource"] = originSource,
                            ["insertedCount"] = drawnOnes.Count,
                            ["inserted"] = new JArray(drawnOnes.Select(o =>
                                PanelScheduleShared.OutcomeJson(o.outcome, view, o.source))),
                            ["extents"] = PanelScheduleShared.Extents(
                                drawnOnes.Select(o => o.outcome))
                        };
                        // On partial success, the failures are listed next to the successes, with
                        // a note that counts them.
                        if (failed.Count > 0)
                        {
                            result["failed"] = new JArray(failed.Select(o =>
                                PanelScheduleShared.OutcomeJson(o.outcome, view, o.source)));
                            result["note"] =
                                PanelScheduleShared.FailureNote(failed.Count);
                        }
                        writeScope.AttachWarnings(result);
                        return (JToken)result;
                    }
                    catch (McpException)
                    {
                        // Rollback errors are swallowed so that the caller sees the original
                        // McpException, which is rethrown unchanged.
                        try { tgr.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception is wrapped as ServerError with kind RevitApiFailed,
                        // with its message appended.
                        try { tgr.RollBack(); } catch { }
                        throw new McpException(McpErrorCodes.ServerError,
                            "Insert panel schedules failed; nothing was changed (rolled back): " +
                            ex.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }
            });
        }
    }
}
