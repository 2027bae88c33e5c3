using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// <c>copy_elements</c>: duplicate elements and translate the copies.
    /// <para>
    /// Translation only — there is deliberately no rotation. Revit may
    /// decline to copy some elements and return fewer ids than sources
    /// without throwing; that shortfall is reported through <c>paired</c>
    /// and <c>createdCount</c> so a caller can tell it apart from a full copy.
    /// </para>
    /// </summary>
    internal static class CopyElementsTool
    {
        /// <summary>
        /// Validates arguments before dispatching to Revit, so malformed input fails without
        /// touching the document.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(JsonRpcCodes.InvalidParams, "request is required.");

            // Duplicate ids are collapsed, so requestedCount counts distinct ids and no element is
            // copied twice in one call.
            List<long> requestedIds = ArgParse.RequireElementIds(args, "elementIds").Distinct().ToList();
            // A zero vector is accepted: the copies then land exactly on top of their sources.
            XYZ translation = ArgParse.ReadVector(args["translation"] as JObject, "translation", required: true, allowZero: true);

            return RevitDispatcher.RunAsync(uiapp =>
            {
                UIDocument uiDoc = DocumentTarget.ResolveAny(uiapp, args);
                Document doc = uiDoc.Document;

                // Ids that don't resolve don't fail the call. They are echoed in
                // notFoundElementIds, and only an all-missing request is rejected.
                TransformHelpers.SplitFoundNotFound(doc, requestedIds, out List<ElementId> foundIds, out List<long> notFoundIds);
                if (foundIds.Count == 0)
                {
                    throw new McpException(JsonRpcCodes.InvalidParams,
                        "None of the requested elementIds resolved in the target document; nothing to copy.",
                        new JObject { ["kind"] = "NoElements" });
                }

                List<ElementId> newIds;

                // Write-capable MCP path.
                McpWriteScope writeScope;
                using (writeScope = new McpWriteScope(uiapp))
                using (var group = new TransactionGroup(doc, "Copy elements"))
                {
                    // The group wraps the single transaction so that Assimilate turns the whole
                    // copy into one undo step.
                    group.Start();
                    try
                    {
                        using (var txn = new Transaction(doc, "Copy elements"))
                        {
                            txn.Start();
                            newIds = ElementTransformUtils.CopyElements(doc, foundIds, translation).ToList();
                            // Regenerate inside the transaction so any resulting
                            // Revit element error is actually observable and
                            // rollback-capable before the scope evaluates it.
                            doc.Regenerate();
                            writeScope.Commit(txn, "Copy elements");
                        }

                        // Assimilate merges the committed transaction into one named undo entry.
                        // It is reached only if Commit did not throw.
                        group.Assimilate();
                    }
                    catch (McpException)
                    {
                        // Rollback failures are swallowed so the original McpException, not a
                        // secondary rollback error, reaches the caller.
                        try { group.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        try { group.RollBack(); } catch { }
                        // Any non-MCP failure is rolled back and rewrapped as RevitApiFailed,
                        // which keeps the "no elements were copied" message consistent with the
                        // rollback.
                        throw new McpException(JsonRpcCodes.ServerError,
                            $"Copy failed; no elements were copied (rolled back). Attempted {foundIds.Count} element(s): {ex.Message}",
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }

                // Revit returns one id per source it could copy; a shortfall
                // means some sources were declined. Surface that rather than
                // letting the caller assume every source was duplicated.
                bool paired = newIds.Count == foundIds.Count;

                var payload = new JObject
                {
                    ["requestedCount"] = requestedIds.Count,
                    ["sourceCount"] = foundIds.Count,
                    ["createdCount"] = newIds.Count,
                    ["translation"] = TransformHelpers.Pt(translation),
                    ["paired"] = paired,
                    ["copies"] = TransformHelpers.PairCopies(doc, foundIds, newIds),
                    ["newElementIds"] = TransformHelpers.ToArray(newIds.Select(i => i.GetIdValue())),
                    ["notFoundElementIds"] = TransformHelpers.ToArray(notFoundIds),
                };
                // Runs after the using block, so it sees whatever the write scope collected during
                // Commit.
                writeScope.AttachWarnings(payload);
                return payload;
            });
        }
    }
}
