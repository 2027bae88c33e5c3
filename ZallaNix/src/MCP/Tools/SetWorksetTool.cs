/*
 * Validates the arguments before touching Revit, then does all model work inside
 * RevitDispatcher.RunAsync, resolving the target document and requiring it to be workshared. Both
 * target worksets are resolved and checked as open before anything changes, so a closed activation
 * target aborts the call even when elements would have moved. Element moves run as one
 * McpWriteScope write whose callback fills moved, unchanged and failed arrays captured from the
 * outer scope, and the reply is built from those arrays after the write returns. Activation runs
 * afterwards, outside that write, and records which workset was active before.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    // set_workset — move elements to a workset and/or activate a workset.
    //
    // Two independent sub-operations sharing one tool:
    //   1) MOVE elements: elementIds + worksetId/worksetName → those elements' workset parameter,
    //      written inside one McpWriteScope transaction.
    //   2) ACTIVATE a workset: activeWorksetId/activeWorksetName → WorksetTable.SetActiveWorksetId.
    //   Both in one call runs 1 then 2.
    //
    // Elements that are missing, owned by another user, or whose workset parameter is absent or
    // read-only are reported per element instead of rejecting the whole call.
    internal static class SetWorksetTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "Pass activeWorksetId / activeWorksetName and/or elementIds with worksetId / worksetName.");
            List<long> ids = ArgParse.ReadIdList(args["elementIds"]);
            bool wantsActive = args["activeWorksetId"] != null || args["activeWorksetName"] != null;
            // A workset given with no elementIds still counts as a move request, so the check
            // below rejects it rather than silently ignoring the workset.
            bool wantsMove = ids.Count > 0 || args["worksetId"] != null || args["worksetName"] != null;
            if (!wantsActive && !wantsMove)
                throw new McpException(McpErrorCodes.InvalidParams, "Pass activeWorksetId / activeWorksetName, or elementIds with worksetId / worksetName (or both).");
            if (wantsMove && ids.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams, "worksetId / worksetName moves elements: pass elementIds too.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                WorksharingShared.RequireWorkshared(doc);

                var res = new JObject();

                // target stays null when only activation is requested, and that null is what skips
                // the whole move block below.
                Workset target = null;
                // A null result from ResolveWorkset for the move target becomes an InvalidParams
                // error here.
                if (wantsMove)
                    target = WorksharingShared.ResolveWorkset(doc, args, "worksetId", "worksetName")
                             ?? throw new McpException(McpErrorCodes.InvalidParams, "elementIds needs worksetId or worksetName (the workset to move them to).");

                // Unlike the move target, a null result here raises no error: activateTarget stays
                // null and the activation step is simply skipped.
                Workset activateTarget = wantsActive
                    ? WorksharingShared.ResolveWorkset(doc, args, "activeWorksetId", "activeWorksetName")
                    : null;
                if (activateTarget != null && !activateTarget.IsOpen)
                    throw new McpException(McpErrorCodes.StateConflict,
                        $"Workset '{activateTarget.Name}' is closed in this local file; it cannot be made active.",
                        new JObject { ["kind"] = "WorksetClosed" });

                if (target != null)
                {
                    if (!target.IsOpen)
                        throw new McpException(McpErrorCodes.StateConflict,
                            $"Workset '{target.Name}' is closed in this local file; open it before moving elements to it.",
                            new JObject { ["kind"] = "WorksetClosed" });

                    var moved = new JArray();
                    var unchanged = new JArray();
                    var failed = new JArray();

                    // The callback returns an empty object, since per-element outcomes live in the
                    // captured arrays; only the warnings key of the write result is read
                    // afterwards.
                    JObject writeRes = McpWriteScope.Write(uiapp, doc, "Move to workset", () =>
                    {
                        foreach (long id in ids)
                        {
                            Element e = doc.GetElement(id.MakeElementId());
                            if (e == null) { failed.Add(new JObject { ["elementId"] = id, ["kind"] = "NotFound" }); continue; }
                            // Elements already on the target are listed separately and never
                            // written, so they also skip the checkout and parameter checks.
                            if (e.WorksetId == target.Id) { unchanged.Add(id); continue; }

                            // Checkout is tested before the parameter, so an element owned by
                            // another user is reported as OwnedByOtherUser with that owner's name
                            // even if its workset parameter is also read-only.
                            CheckoutStatus cs = WorksharingUtils.GetCheckoutStatus(doc, e.Id, out string owner);
                            if (cs == CheckoutStatus.OwnedByOtherUser)
                            { failed.Add(new JObject { ["elementId"] = id, ["kind"] = "OwnedByOtherUser", ["owner"] = owner }); continue; }

                            Parameter wsParam = e.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                            if (wsParam == null || wsParam.IsReadOnly)
                            {
                                failed.Add(new JObject
                                {
                                    ["elementId"] = id,
                                    ["kind"] = "WorksetNotSettable",
                                    ["error"] = "Revit does not let this element's workset be changed (hosted and nested elements follow their host; types, views and system elements have their own workset rules).",
                                });
                                continue;
                            }

                            // ELEM_PARTITION_PARAM holds the workset as its integer id, so the
                            // target's IntegerValue is what gets written.
                            wsParam.Set(target.Id.IntegerValue);
                            moved.Add(id);
                        }
                        return new JObject();
                    });

                    res["workset"] = new JObject { ["id"] = target.Id.IntegerValue, ["name"] = target.Name };
                    res["movedCount"] = moved.Count;
                    res["moved"] = moved;
                    // Empty alreadyOnWorkset and failed arrays are left out of the reply, while
                    // moved and movedCount are always present once a move ran.
                    if (unchanged.Count > 0) res["alreadyOnWorkset"] = unchanged;
                    if (failed.Count > 0) res["failed"] = failed;
                    if (writeRes["warnings"] != null) res["warnings"] = writeRes["warnings"];
                }

                if (activateTarget != null)
                {
                    WorksetTable wsTable = doc.GetWorksetTable();
                    // The previous active workset is read before switching, and prev?.Name gives
                    // null if GetWorkset returns null for that id.
                    Workset prev = wsTable.GetWorkset(wsTable.GetActiveWorksetId());
                    wsTable.SetActiveWorksetId(activateTarget.Id);
                    res["activeWorkset"] = new JObject
                    {
                        ["id"] = activateTarget.Id.IntegerValue,
                        ["name"] = activateTarget.Name,
                        ["previous"] = prev?.Name,
                    };
                }

                return res;
            });
        }
    }
}
