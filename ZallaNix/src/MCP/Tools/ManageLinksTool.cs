/*
 * Reloads, unloads or reloads from a new path a batch of Revit and CAD links, and forwards the
 * link op to LinkRevitTool. ExecuteAsync validates the arguments, then passes the document work to
 * RevitDispatcher.RunAsync, where it loops over the ids inside one McpWriteScope. Each id is
 * mapped to a link type and handed to RevitAction or CadAction. Those methods write their outcome
 * into the per-id JSON row instead of throwing, and exceptions that do escape are caught in the
 * loop, so one bad id does not stop the rest. The response gathers the rows, the success and
 * failure counts, and the warnings the scope collected.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>op manage_links: <c>reload</c>, <c>unload</c>, <c>reload_from</c> for Revit links
    /// and linked CAD files; <c>link</c> is handled by <see cref="LinkRevitTool"/>.</summary>
    internal static class ManageLinksTool
    {
        public static Task<JToken> ExecuteAsync(string op, JObject args)
        {
            // link is forwarded before any argument checks here, because it takes filePath instead
            // of linkIds.
            if (op == "link") return LinkRevitTool.ExecuteAsync(args);
            string action = op;

            if (args == null)
                throw new McpException(McpErrorCodes.InvalidParams, "linkIds is required.");
            var ids  = ArgParse.RequireElementIds(args, "linkIds");
            var path = args.Value<string>("path");
            // Only reload_from uses path, and it needs exactly one id plus a rooted path to an
            // existing file, normalized before use. For other ops, path is read but RevitAction
            // and CadAction ignore it.
            if (action == "reload_from")
            {
                if (string.IsNullOrWhiteSpace(path))
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "reload_from needs `path` (the absolute path of the file to load).");
                if (ids.Count != 1)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "reload_from takes exactly one link in linkIds.");
                if (!System.IO.Path.IsPathRooted(path))
                    throw new McpException(McpErrorCodes.InvalidParams, "path must be absolute.");
                path = System.IO.Path.GetFullPath(path);
                if (!System.IO.File.Exists(path))
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"No file at '{path}'.", new JObject { ["kind"] = "FileNotFound" });
            }

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                // The run is refused while the document has an open transaction, because the Revit
                // link reload and unload calls below are made outside one.
                if (doc.IsModifiable)
                    throw new McpException(McpErrorCodes.StateConflict,
                        "A transaction is open on this document; links can only be reloaded or "
                        + "unloaded outside one.",
                        new JObject { ["kind"] = "TransactionOpen" });

                var results = new JArray();
                int ok = 0, failed = 0;

                McpWriteScope scope;
                // scope is declared outside the using block so AttachWarnings can still read it
                // after the block disposes it.
                using (scope = new McpWriteScope(uiapp, 1))
                {
                    foreach (var linkId in ids)
                    {
                        var row = new JObject { ["linkId"] = linkId };
                        results.Add(row);
                        var el = doc.GetElement(linkId.MakeElementId());
                        // An instance id is mapped to its type, and any other id is tried directly
                        // as a type, so both instance and type ids work. A missing element leaves
                        // type null and falls to the NotFound row.
                        var type = el is RevitLinkInstance || el is ImportInstance
                            ? doc.GetElement(el.GetTypeId())
                            : el;
                        try
                        {
                            switch (type)
                            {
                                case RevitLinkType rt:
                                    RevitAction(doc, rt, action, path, row);
                                    break;
                                case CADLinkType ct:
                                    CadAction(doc, ct, action, path, row);
                                    break;
                                default:
                                    row["ok"]    = false;
                                    row["kind"]  = el == null ? "NotFound" : "NotALink";
                                    row["error"] = el == null
                                        ? "No element with this id."
                                        : $"Element {linkId} ({el.Category?.Name}) is not a Revit or CAD "
                                          + "link (list_links lists them).";
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception from a single link is recorded on its row as
                            // RevitApiFailed, and the loop moves on to the next id.
                            row["ok"]    = false;
                            row["kind"]  = "RevitApiFailed";
                            row["error"] = ex.Message;
                        }
                        // A row counts as a success only when ok is true; a row whose ok is false
                        // or missing counts as failed.
                        if ((bool?)row["ok"] == true) ok++; else failed++;
                    }
                }

                var data = new JObject
                {
                    ["op"]             = action,
                    ["requestedCount"] = ids.Count,
                    ["succeededCount"] = ok,
                    ["failedCount"]    = failed,
                    ["results"]        = results,
                    ["note"]           =
                        "Reloading or unloading a link clears Revit's undo history: the undo tool cannot "
                        + "step back past this call."
                };
                scope.AttachWarnings(data);
                return (JToken)data;
            });
        }

        private static void RevitAction(Document doc, RevitLinkType rt, string action,
            string path, JObject row)
        {
            row["typeId"]   = rt.Id.GetIdValue();
            row["name"]     = RoomToolsShared.SafeName(rt);
            row["linkKind"] = "revit";
            // wasLoaded is captured before the action so that an already unloaded link can be
            // answered without calling Unload.
            bool wasLoaded  = RevitLinkType.IsLoaded(doc, rt.Id);
            row["wasLoaded"] = wasLoaded;
            bool nested = false;
            // If reading IsNestedLink throws, the link is treated as not nested and the action is
            // attempted.
            try { nested = rt.IsNestedLink; } catch { }
            if (nested)
            {
                // A nested link loads and unloads as part of its host link.
                row["ok"]    = false;
                row["kind"]  = "NestedLink";
                row["error"] = "This is a nested link; it loads and unloads with its parent link.";
                return;
            }

            switch (action)
            {
                // This guarded case is listed first so that an already unloaded link returns here;
                // the plain unload case below handles only loaded links.
                case "unload" when !wasLoaded:
                    row["ok"]       = true;
                    row["note"]     = "Already unloaded.";
                    row["isLoaded"] = false;
                    return;
                case "unload":
                    rt.Unload(null);
                    break;
                case "reload_from":
                {
                    var res = rt.LoadFrom(ModelPathUtils.ConvertUserVisiblePathToModelPath(path), null);
                    row["loadResult"] = res?.LoadResult.ToString();
                    break;
                }
                // Every other action, including reload, falls through to Reload.
                default:
                {
                    var res = rt.Reload();
                    row["loadResult"] = res?.LoadResult.ToString();
                    break;
                }
            }

            // Success is judged by the load state afterward, not by the returned result: unload
            // succeeds when the link is no longer loaded, and the other actions succeed when it is
            // loaded. For example, a reload that leaves the link loaded counts as ok even if its
            // loadResult is not LinkLoaded.
            bool isLoaded = RevitLinkType.IsLoaded(doc, rt.Id);
            row["isLoaded"] = isLoaded;
            row["ok"]       = action == "unload" ? !isLoaded : isLoaded;
            if (!(bool)row["ok"])
            {
                row["kind"]  = "LinkActionFailed";
                row["error"] = action == "unload"
                    ? "The link is still loaded."
                    : "The link did not load (see loadResult).";
            }
        }

        private static void CadAction(Document doc, CADLinkType ct, string action, string path,
            JObject row)
        {
            row["typeId"]   = ct.Id.GetIdValue();
            row["name"]     = RoomToolsShared.SafeName(ct);
            row["linkKind"] = "cad";
            bool isLink = false;
            // A CAD type with no external file reference, or one whose check throws, is treated as
            // an import and refused.
            try { isLink = ExternalFileUtils.IsExternalFileReference(doc, ct.Id); } catch { }
            if (!isLink)
            {
                row["ok"]    = false;
                row["kind"]  = "NotALink";
                row["error"] = "This CAD file was IMPORTED, not linked: its geometry lives in the project "
                               + "and there is nothing to reload.";
                return;
            }
            // Unload is refused for CAD types, so only reload and reload_from reach the API.
            if (action == "unload")
            {
                row["ok"]    = false;
                row["kind"]  = "NotSupportedByRevitApi";
                row["error"] = "Revit's API cannot unload a CAD link (only reload it); unload it from "
                               + "Manage Links, or delete it with delete_elements.";
                return;
            }

            LinkLoadResult res = null;
            try
            {
                // The call is first tried as is. If Revit reports a modification outside a
                // transaction, it is retried once inside a local transaction that is committed at
                // once. Other exceptions propagate to the per-row catch in ExecuteAsync.
                res = action == "reload_from" ? ct.LoadFrom(path) : ct.Reload();
            }
            catch (Autodesk.Revit.Exceptions.ModificationOutsideTransactionException)
            {
                // The reload needs a transaction here; open one just for the reload.
                using (var t = new Transaction(doc, "Reload CAD link"))
                {
                    t.Start();
                    res = action == "reload_from" ? ct.LoadFrom(path) : ct.Reload();
                    t.Commit();
                }
            }
            string result = res?.LoadResult.ToString();
            row["loadResult"] = result;
            // Unlike RevitAction, CAD success rests on the returned result alone: ok is true only
            // when it is LinkLoaded, so a null result fails.
            row["ok"] = res != null && res.LoadResult == LinkLoadResultType.LinkLoaded;
            if (!(bool)row["ok"])
            {
                row["kind"]  = "LinkActionFailed";
                row["error"] = "The CAD link did not load (see loadResult).";
            }
        }
    }
}
