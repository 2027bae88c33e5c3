/*
 * Checks a batch of placement requests, then, on Revit's main thread, places each one through
 * InsertFamilyInstanceTool.InsertOneCore inside one transaction group and returns a result entry
 * per request plus totals. Requests run in array order against one resolved document, and every
 * call shares one write scope. When stopOnError is set, the first failure rolls the group back,
 * rewrites earlier successes as rolled back and appends skipped entries for the rest. Otherwise
 * failures are only recorded and the group is assimilated at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

#nullable disable
namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Places SEVERAL family instances in ONE call, inside ONE Revit transaction group.
    /// This tool places NO element of its own; it simply loops
    /// <see cref="InsertFamilyInstanceTool.InsertOneCore"/>, which is the single-placement
    /// tool's own implementation.
    /// </summary>
    internal static class InsertFamilyInstancesBatchTool
    {
        /// <summary>
        /// Per-call bound on the number of placement requests. Revit's main thread is held
        /// for the whole batch, so larger runs must be split into several calls.
        /// </summary>
        private const int MaxRequests = 500;

        /// <summary>
        /// All argument checks run before dispatch, so malformed input throws InvalidParams without
        /// touching the model. For example, 501 requests fail here with kind TooManyRequests.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // Default TRUE: the first failed item rolls back the whole batch and the
            // remaining items are reported as skipped.
            bool stopOnError = args?.Value<bool?>("stopOnError") ?? true;
            // A null args, a missing "requests" key and a non-array value all end up in this
            // branch.
            if ((args?["requests"] as JArray) is not { } requests)
                throw new McpException(McpErrorCode.InvalidParams, "requests array is required.");
            if (requests.Count == 0)
                throw new McpException(McpErrorCode.InvalidParams,
                    "requests is empty — pass at least one placement request.");
            if (requests.Count > MaxRequests)
                throw new McpException(
                    McpErrorCode.InvalidParams,
                    $"requests holds {requests.Count} items; the per-call limit is {MaxRequests}. Revit's main thread " +
                    "(and this connection) is held for the whole batch, so split it into several calls."
                    , new JObject { ["kind"] = "TooManyRequests", ["maxRequests"] = MaxRequests });

            return RevitDispatcher.RunAsync(uiapp =>
            {
                // The target document is resolved once from the same args, so every request in the
                // batch lands in this one document.
                var doc = DocumentTarget.ResolveAny(uiapp, args).Document;
                var results = new JArray();

                // The scope is handed to every InsertOneCore call and its warnings are attached to
                // the payload just before returning.
                using (var scope = new McpWriteScope(uiapp, 1))
                using (var group = new TransactionGroup(doc, "Insert family instances batch"))
                {
                    group.Start();
                    bool aborted = false;

                    for (int i = 0; i < requests.Count; i++)
                    {
                        // Each item gets a fresh warnings list, so an entry reports only the
                        // warnings raised while placing that item.
                        var reqObj = requests[i] as JObject;
                        var warnings = new List<string>();
                        try
                        {
                            var placed = InsertFamilyInstanceTool.InsertOneCore(
                                doc, reqObj, scope, warnings,
                                out JObject meta);

                            // Success entries are the only ones that carry elementId, and the
                            // totals and the rollback rewrite both rely on that.
                            var entry = new JObject { ["index"] = i, ["elementId"] = placed.Id.GetIdValue() };
                            // Metadata produced by the placement is folded into the same entry
                            // beside index and elementId.
                            entry.Merge(meta);
                            if (warnings.Count > 0)
                                entry["warnings"] = new JArray(warnings.Select(w => (JToken)w).ToArray());
                            results.Add(entry);
                        }
                        catch (Exception ex)
                        {
                            // An McpException may carry ErrorData with a warnings array; it is
                            // copied so the failing entry still shows what Revit reported.
                            var errObj = (ex as McpException)?.ErrorData as JObject;
                            var entry = new JObject { ["index"] = i, ["error"] = ex.Message };
                            entry["errorKind"] = McpServerHost.ErrorKindOf(ex);
                            var preview = errObj?["warnings"] as JArray;
                            if (preview != null) entry["warnings"] = preview;
                            results.Add(entry);

                            if (stopOnError)
                            {
                                // Whole-package atomicity: nothing stays in the model.
                                try { group.RollBack(); }
                                catch
                                {
                                    // Already rolled back / nothing to roll back — ignore.
                                }
                                // The flag stops Assimilate from running on a group that has
                                // already been rolled back.
                                aborted = true;
                                // Every earlier item's elementId now names a deleted element,
                                // so it is replaced by rolledBack / rolledBackElementId.
                                foreach (JObject priorResult in results.OfType<JObject>())
                                {
                                    // The failing entry just added has no elementId, so only
                                    // earlier successes are rewritten.
                                    if (priorResult["elementId"] is { } placedId)
                                    {
                                        priorResult.Remove("elementId");
                                        priorResult["rolledBack"] = true;
                                        priorResult["rolledBackElementId"] = placedId;
                                        priorResult["note"] =
                                            "This item was placed successfully, then DESTROYED when a later item failed and stopOnError=true " +
                                            "rolled the whole batch back. Nothing was created; the id it was given no longer exists.";
                                    }
                                }
                                // Example: with 5 requests and index 2 failing, entries 0 and 1
                                // become rolledBack, 2 holds the error, and 3 and 4 are added as
                                // Skipped without running.
                                for (int j = i + 1; j < requests.Count; j++)
                                    results.Add(new JObject
                                    {
                                        ["index"] = j,
                                        ["error"] = "Skipped: prior request failed and stopOnError=true; entire batch rolled back.",
                                        ["errorKind"] = "Skipped"
                                    });
                                break;
                            }
                        }
                    }

                    // Without an abort, failed items are already in results and the successful
                    // placements stay in the model as one group.
                    if (!aborted)
                        group.Assimilate();

                    // After an abort every elementId has been removed, so this count is 0.
                    int inserted = results.OfType<JObject>().Count(o => o["elementId"] != null);
                    int skipped = results.OfType<JObject>().Count(o => (string)o["errorKind"] == "Skipped");
                    // Skipped entries also carry "error", so they are subtracted. In the 5-request
                    // example that gives 3 error entries minus 2 skipped, so failedCount is 1.
                    int failed = results.OfType<JObject>().Count(o => o["error"] != null) - skipped;
                    var payloadOut = new JObject
                    {
                        ["requestCount"] = requests.Count,
                        ["insertedCount"] = inserted,
                        ["failedCount"] = failed,
                        ["skippedCount"] = skipped,
                        ["rolledBack"] = aborted,
                        ["stopOnError"] = stopOnError,
                        ["results"] = results
                    };
                    if (aborted)
                        payloadOut["note"] =
                            "stopOnError=true and an item failed, so the ENTIRE batch was rolled back — insertedCount is 0 " +
                            "and nothing was created. Items that had already been placed are marked rolledBack:true. Fix the " +
                            "failing request, or pass stopOnError=false to keep the ones that work.";
                    // Warnings gathered by the shared scope across all items are added to the
                    // top-level payload, not to individual entries.
                    scope.AttachWarnings(payloadOut);
                    return payloadOut;
                }
            });
        }
    }
}
