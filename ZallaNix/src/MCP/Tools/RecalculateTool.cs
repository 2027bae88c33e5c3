/*
 * Starts a whole-project or single-panel recalculation as a background job. Arguments are checked
 * on the calling side. A foreground step on the Revit main thread then resolves the document,
 * validates the panel, reads the stored whole-project duration and asks ModelChangeTracker whether
 * the work is already covered. If it is not skipped, an AsyncJob is started and the calculation is
 * queued detached. The reply returns at once, and RunCalc or the dispatch failure handler later
 * completes that job id for async_status to report.
 */
using System;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// recalculate — recalculates the whole project or the part downstream of one panel.
    /// The calculation runs detached; its result is reported through async_status.
    /// </summary>
    internal static class RecalculateTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            // Scope is compared in lower case, so 'Whole' is accepted as 'whole'; a missing scope
            // becomes the empty string and fails the check below.
            var scope = ((string)args?["scope"] ?? "").ToLowerInvariant();
            if (scope != "whole" && scope != "part")
                throw new McpException(McpErrorCodes.InvalidParams, "scope is required and must be 'whole' or 'part'.");

            long? panelId = (long?)args?["panelId"];
            if (scope == "part" && panelId == null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "panelId is required when scope='part' (the panel to recalculate downstream from).");

            // force defaults to false, which leaves the redundancy check free to skip the run.
            return RunAsyncStart(scope, panelId, (string)args?["document"],
                (bool?)args?["force"] ?? false);
        }

        private static JObject Doc(string document)
        {
            // Rebuilds the argument shape DocumentTarget.Resolve reads from just the document
            // name, so the detached step can target the same document; with no name given, null is
            // passed on.
            return document == null ? null : new JObject { ["document"] = document };
        }

        /// <summary>The duration of the last whole-project calculation on this project,
        /// or null when none is recorded or it cannot be read.</summary>
        private static JObject ReadProjectCost(Document doc)
        {
            // Any exception while reading the stored timing is caught, so a missing or unreadable
            // record only drops the cost figure instead of failing the call.
            try
            {
                if (!CalculateTiming.TryGetWholeProject(doc, out int seconds, out string measuredUtc))
                    return null;
                var cost = new JObject { ["seconds"] = CalculateTiming.ToSeconds(seconds) };
                if (!string.IsNullOrEmpty(measuredUtc)) cost["measuredUtc"] = measuredUtc;
                return cost;
            }
            catch
            {
                return null;
            }
        }

        private static void AddProjectCost(JObject into, JObject cost, string scope)
        {
            var m = new JObject();
            // With no recorded cost the block is still added, with an explicit null seconds value
            // and a note that none has been recorded yet.
            if (cost == null)
            {
                m["lastWholeCalculateSeconds"] = JValue.CreateNull();
                m["note"] = "No whole-project calculation time has been recorded for this " +
                            "project yet, so there is no per-project figure to report — only " +
                            "the general expectation of minutes on a real project. The next " +
                            "whole-project calculation records one, and it is then reported " +
                            "here and on this project's row in list_documents.";
            }
            else
            {
                int seconds = (int)cost["seconds"];
                m["lastWholeCalculateSeconds"] = seconds;
                if (cost["measuredUtc"] is JToken measured && !string.IsNullOrEmpty((string)measured))
                    m["measuredUtc"] = measured;
                // The note depends on scope: for a part run the whole-project figure is described
                // as an upper bound it costs a fraction of.
                m["note"] = scope == "part"
                    ? "The last whole-project calculation on this specific project took " +
                      seconds + " s. A 'part' calculation covers only the given panel and " +
                      "what it feeds, so it costs a fraction of that. The figure was " +
                      "measured on this model and does not describe projects in general."
                    : "The last whole-project calculation on this specific project took " +
                      seconds + " s, so that is the cost to expect here and the figure " +
                      "async_status elapsed time can be read against. It was measured on " +
                      "this model and does not describe projects in general; the model " +
                      "has changed since, so it is an indication rather than a guarantee.";
            }
            into["thisProjectCalculateCost"] = m;
        }

        private static async Task<JToken> RunAsyncStart(string scope, long? panelId, string document, bool force)
        {
            // Set inside the foreground step and read after the await, so the job can be started
            // with the document's workshared flag without a second dispatch.
            bool? isWorkshared = null;

            // The foreground part of the job, run on the Revit main thread: resolve the
            // document, validate, and check whether the work is already covered. The
            // calculation itself runs detached below.
            JObject cost = null;
            // The foreground step returns either a finished skip reply or null, and null means the
            // calculation must run.
            JObject skipped = (JObject)await RevitDispatcher.RunAsync(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, Doc(document));
                DocumentTarget.EnsureDmConfigured(uidoc);
                Document doc = uidoc.Document;

                if (scope == "part")
                {
                    // The panel is validated before the redundancy check, so a bad panel is
                    // reported as NotFound even when the run would otherwise be skipped; err
                    // becomes the error kind.
                    var err = CalculateRunner.ValidatePanel(doc, (long)panelId, McpServerHost.Product,
                        out var _, out string msg);
                    if (err != null) throw new McpException(McpErrorCodes.NotFound, msg, new JObject { ["kind"] = err });
                }

                // Read before the redundancy check because both the skip reply and the started
                // reply carry the cost.
                cost = ReadProjectCost(doc);

                isWorkshared = doc.IsWorkshared;
                // force=true bypasses the tracker. Otherwise the run is skipped only when the
                // tracker holds a recalculation of this same document that covers this scope, with
                // no write recorded since. For example, a recorded whole run covers a later part
                // request for panel 42, but a part run for panel 42 does not cover a whole
                // request.
                if (!force
                    && ModelChangeTracker.IsRedundant(scope, panelId, DocumentTarget.DocKey(doc), out var last))
                {
                    var skip = new JObject
                    {
                        ["status"] = "skipped",
                        ["scope"] = scope,
                        ["reason"] = "Nothing has changed in the model through MCP since the last successful " +
                                     "recalculation, which already covered this scope, so there is nothing " +
                                     "to recompute. A calculation takes minutes and blocks every other tool, " +
                                     "so it was not run. Pass force=true if the model was changed outside MCP " +
                                     "(e.g. the user edited it in Revit).",
                        ["lastRecalculate"] = last
                    };
                    if (panelId != null) skip["panelId"] = panelId;
                    AddProjectCost(skip, cost, scope);
                    return skip;
                }

                return null;
            }).ConfigureAwait(false);
            if (skipped != null) return skipped;

            var startInfo = new JObject { ["scope"] = scope };
            if (panelId != null) startInfo["panelId"] = panelId;
            AddProjectCost(startInfo, cost, scope);
            // The job is created before the detached work is queued, so its id already exists when
            // RunCalc or the failure handler completes it.
            long job = AsyncJob.Start("recalculate", startInfo, isWorkshared, null);

            // Fire-and-forget: the result and any failure land in async_status.
            RevitDispatcher.RunDetached(
                uiapp => RunCalc(uiapp, scope, panelId, document, job),
                ex =>
                {
                    var f = new JObject { ["success"] = false, ["scope"] = scope,
                        ["error"] = "The recalculation never ran: " + ex.Message };
                    if (panelId != null) f["panelId"] = panelId;
                    AsyncJob.Complete(f, job);
                });

            var result = new JObject { ["status"] = "started", ["scope"] = scope };
            if (panelId != null) result["panelId"] = panelId;
            AddProjectCost(result, cost, scope);
            return result;
        }

        private static void RunCalc(UIApplication uiapp, string scope, long? panelId, string document, long job)
        {
            JObject finished;
            DateTime startedUtc = DateTime.UtcNow;
            try
            {
                // The document and panel are looked up again inside the detached call, because
                // they are resolved afresh there rather than carried over from the foreground
                // step.
                var uidoc = DocumentTarget.Resolve(uiapp, Doc(document));
                Document doc = uidoc.Document;

                FamilyInstance panel = null;
                if (scope == "part")
                {
                    // A panel id that no longer resolves to a FamilyInstance throws here and is
                    // caught below, so it ends as a failed job rather than an escaped exception.
                    panel = doc.GetElement(((long)panelId).MakeElementId()) as FamilyInstance;
                    if (panel == null)
                        throw new InvalidOperationException($"panelId {panelId} is no longer a valid panel.");
                }

                // Single attempt: failures return straight to the caller, not retried.
                var r = CalculateRunner.Run(uiapp, doc, scope, panel, true,
                    scope == "whole" ? "Recalculate whole project (MCP)" : "Recalculate part of project (MCP)", "mcp");

                // An unsuccessful run completes the job with the runner's exception message and
                // returns early, so the success reply is never built.
                if (!r.Success)
                {
                    AsyncJob.Complete(Failure(scope, panelId, startedUtc, r.Exception.Message), job);
                    return;
                }

                var notMod = new JArray();
                // Elements the run could not modify are listed with their id, name and owner
                // inside an otherwise successful reply.
                foreach (var n in r.NotModifiable) notMod.Add(new JObject { ["elementId"] = n.ElementId, ["name"] = n.Name, ["owner"] = n.Owner });
                finished = new JObject
                {
                    ["success"] = true,
                    ["scope"] = scope,
                    ["durationSeconds"] = CalculateRunner.ElapsedSeconds(startedUtc),
                    // Findings, not failures: elements that could not be modified.
                    ["notModifiableCount"] = notMod.Count,
                    ["notModifiable"] = notMod
                };
                if (r.Warnings.Count > 0) finished["warnings"] = new JArray(r.Warnings.ToArray());
                if (panelId != null) finished["panelId"] = panelId;
            }
            catch (Exception ex)
            {
                // Any exception while resolving, running or building the reply becomes a failed
                // result, so the job still gets completed below.
                finished = Failure(scope, panelId, startedUtc, ex.Message);
            }
            AsyncJob.Complete(finished, job);
        }

        private static JObject Failure(string scope, long? panelId, DateTime startedUtc, string error)
        {
            // This is the common failure shape. durationSeconds is measured from the start of
            // RunCalc, so a failed run still reports how long it ran.
            var f = new JObject
            {
                ["success"] = false,
                ["scope"] = scope,
                ["durationSeconds"] = CalculateRunner.ElapsedSeconds(startedUtc),
                ["error"] = error
            };
            if (panelId != null) f["panelId"] = panelId;
            return f;
        }
    }
}
