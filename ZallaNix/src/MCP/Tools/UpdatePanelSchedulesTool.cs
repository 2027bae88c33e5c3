/*
 * Redraws panel schedules that are already drawn, chosen by view, by panel ids or both, and can
 * apply one template to the named panels. The arguments, every named panel and the template are
 * validated before any change; then each matching drawn schedule is redrawn in turn inside one
 * transaction group. A failure on one schedule is recorded instead of aborting the call. A
 * schedule with no recorded template falls back to a redraw from the panel's Revit schedule view
 * when no new template was asked for. The group is assimilated only if at least one schedule was
 * redrawn; otherwise it is rolled back.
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
    /// Redraws panel schedules on their existing views (edit_panel_schedules,
    /// op = "update"): after circuit edits, or to swap their template. Scope:
    /// a view's schedules, selected panels, or both; a template is applied
    /// only to the panels named. Redraws go in place.
    /// </summary>
    internal static class UpdatePanelSchedulesTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null args is treated as an empty request; with neither viewId nor panelIds, the
            // filter below matches every drawn schedule.
            args = args ?? new JObject();
            long? viewId = args.Value<long?>("viewId");
            var panelIds = ArgParse.ReadIdList(args["panelIds"]);
            long? templateId = args.Value<long?>("templateId");
            // This is checked before dispatch, so it fails without any document access.
            if (templateId != null && panelIds.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "templateId needs panelIds: a template suits one schedule type and " +
                    "configuration, so name the panels to change.");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                var doc = uidoc.Document;
                // The view is only checked to exist; filtering later compares raw id values, so
                // the view object is not kept.
                if (viewId != null) ViewToolsShared.RequireView(doc, viewId.Value, "viewId");

                // An empty set means no panel filter.
                var wanted = new HashSet<long>(panelIds);
                // Resolve and validate before touching anything.
                var panels = panelIds.Select(
                    id => PanelScheduleShared.RequirePanel(doc, id, "panelIds entry")).ToList();
                // template stays null when no templateId is given, so each redraw below gets a
                // null template id.
                PanelScheduleTemplate template = null;
                if (templateId != null)
                {
                    template = PanelScheduleTemplateShared.RequireTemplate(doc,
                        templateId.Value, "templateId");
                    // Every named panel must suit the template; the first unsuited one aborts the
                    // whole call before anything is redrawn.
                    foreach (var panel in panels)
                    {
                        string why = PanelScheduleMakerOperations.UnsuitedTemplateReason(
                            panel, template);
                        if (why != null)
                            throw new McpException(McpErrorCodes.InvalidParams, why + " Nothing was changed.",
                                new JObject
                                {
                                    ["kind"] = "TemplateDoesNotSuitPanel",
                                    ["panelId"] = DMExt.GetIdValue(panel.Id),
                                    ["templateId"] = templateId.Value
                                });
                    }
                }

                // A criterion that is left out passes every entry. viewId alone selects all
                // schedules on that view; panelIds alone selects those panels on every view they
                // are drawn on; both together give the intersection. A named panel that is drawn
                // nowhere is simply absent from targets.
                var targets = PanelScheduleMakerOperations.DrawnSchedules(doc)
                    .Where(x => (!viewId.HasValue ||
                                 DMExt.GetIdValue(x.View.Id) == viewId.Value) &&
                                (wanted.Count == 0 ||
                                 wanted.Contains(DMExt.GetIdValue(x.Panel.Id))))
                    .ToList();
                // An empty match counts as a state conflict, not bad input, and it is raised
                // before the transaction group opens.
                if (targets.Count == 0)
                    throw new McpException(McpErrorCodes.StateConflict,
                        "No DorleRa panel schedule matches" +
                        (viewId.HasValue ? " on that view" : "") +
                        (wanted.Count > 0 ? " for those panels" : "") +
                        ". list_panel_schedules shows what is drawn; edit_panel_schedules op " +
                        "insert draws new ones.",
                        new JObject { ["kind"] = "NoSchedules" });

                using (new DMUtil.WorkeshareCaches())
                using (var writeScope = new McpWriteScope(uiapp,
                    1))
                using (var tgr = new TransactionGroup(doc, "Update panel schedules"))
                {
                    tgr.Start();
                    try
                    {
                        var redrawn = new JArray();
                        var failed = new JArray();
                        foreach (var entry in targets)
                        {
                            PanelScheduleMakerOperations.InsertOutcome o;
                            // An exception from one redraw becomes a TemplateRefused outcome that
                            // carries its message, so the loop moves on to the next schedule.
                            try
                            {
                                o = PanelScheduleMakerOperations.RedrawOnView(doc,
                                    entry.Panel, entry.View, template?.Id);
                            }
                            catch (Exception ex)
                            {
                                o = new PanelScheduleMakerOperations.InsertOutcome
                                {
                                    Panel = entry.Panel,
                                    FailureKind =
                                        PanelScheduleMakerOperations.InsertFailure
                                            .TemplateRefused,
                                    Error = ex.Message
                                };
                            }
                            // The fallback applies only to a NoTemplate outcome when no template
                            // was requested; with a requested template, NoTemplate is reported as
                            // a failure.
                            bool noRecorded = o.FailureKind ==
                                PanelScheduleMakerOperations.InsertFailure.NoTemplate &&
                                template == null;
                            if (noRecorded)
                            {
                                // No template is recorded: redraw from the
                                // panel's Revit schedule view.
                                var block = PanelScheduleMakerOperations.Update(
                                    entry.Panel, true, entry.View.Id);
                                // A non-null result from Update means the redraw was blocked; it
                                // is reported as a ScheduleBlocked failure on this view.
                                if (block != null)
                                {
                                    JObject blocked =
                                        PanelScheduleShared.OutcomeJson(
                                            PanelScheduleMakerOperations.InsertOutcome
                                                .ScheduleBlocked(entry.Panel, block),
                                            entry.View, "inPlace");
                                    blocked["viewId"] = DMExt.GetIdValue(entry.View.Id);
                                    blocked["viewName"] = entry.View.Name;
                                    failed.Add(blocked);
                                    continue;
                                }
                                // A successful fallback is described from the target entry through
                                // DrawnJson, because there is no drawn outcome to report.
                                var item = PanelScheduleShared.DrawnJson(doc, entry);
                                item["note"] = "Redrawn from the panel's Revit schedule view; " +
                                               "no template is recorded for it.";
                                redrawn.Add(item);
                                continue;
                            }
                            // View id and name are added because the targets can span several
                            // views.
                            JObject j = PanelScheduleShared.OutcomeJson(o, entry.View,
                                "inPlace");
                            j["viewId"] = DMExt.GetIdValue(entry.View.Id);
                            j["viewName"] = entry.View.Name;
                            (o.Drawn ? redrawn : failed).Add(j);
                        }
                        // This throw reaches the McpException catch below, which rolls back the
                        // group, including any blocked fallback attempts.
                        if (redrawn.Count == 0)
                            throw new McpException(McpErrorCodes.StateConflict,
                                "No schedule could be redrawn; nothing was changed.",
                                new JObject { ["kind"] = "NothingRedrawn", ["failed"] = failed });

                        // Assimilate merges the redraws into one undo step; the failed schedules
                        // keep their previous drawing.
                        tgr.Assimilate();
                        var result = new JObject
                        {
                            ["templateChanged"] = template != null,
                            ["redrawnCount"] = redrawn.Count,
                            ["redrawn"] = redrawn
                        };
                        // The failures are reported next to the redrawn ones only on partial
                        // success.
                        if (failed.Count > 0)
                        {
                            result["failed"] = failed;
                            result["note"] = $"{failed.Count} schedule(s) were not redrawn " +
                                "and still show what they did; see failed[]. The others were.";
                        }
                        writeScope.AttachWarnings(result);
                        return (JToken)result;
                    }
                    catch (McpException)
                    {
                        // Rollback errors are swallowed so that the caller sees the original
                        // McpException.
                        try { tgr.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Unexpected exceptions are wrapped as ServerError with kind
                        // RevitApiFailed, after the rollback.
                        try { tgr.RollBack(); } catch { }
                        throw new McpException(McpErrorCodes.ServerError,
                            "Update panel schedules failed; nothing was changed (rolled back): " +
                            ex.Message, new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }
            });
        }
    }
}
