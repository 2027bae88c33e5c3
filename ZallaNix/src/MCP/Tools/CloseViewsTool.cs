/*
 * Closes view windows of one resolved document and reports what happened as JSON. Arguments are
 * checked before dispatch, so a bad request throws without touching Revit. Inside the dispatched
 * callback, the target windows are chosen, the active one is moved to the end, and they are closed
 * one at a time. Before each close, the live open-window count is re-read. Each window ends up in
 * either the closed or the failed array, and the summary adds the remaining window count and the
 * active view after closing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;
using ZallaNix.MCP.Tools;

namespace ZallaNix.MCP.Tools {

    // Closes open view windows of the selected document: either the given viewIds or
    // every window but the active one. A document's last open window is never closed;
    // a viewId that is not currently open is reported in notOpenViewIds.

    internal static class CloseViewsTool {

        public static Task<JToken> ExecuteAsync(JObject args) {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            List<long> ids = ArgParse.ReadIdList(args["viewIds"]);
            // Only a literal true turns this mode on; a missing, null or false value leaves it
            // off.
            bool allButActive = args.Value<bool?>("allButActive") == true;
            // The two modes are mutually exclusive: one of them must be chosen, and passing both
            // is rejected below.
            if (ids.Count == 0 && !allButActive) throw new McpException(McpErrorCodes.InvalidParams,
                "Pass viewIds, or allButActive:true.");
            if (ids.Count > 0 && allButActive) throw new McpException(McpErrorCodes.InvalidParams,
                "Pass viewIds or allButActive:true, not both.");

            return RevitDispatcher.RunAsync(uiapp => {
                UIDocument uidoc = DocumentTarget.ResolveAny(uiapp, args);
                Document doc = uidoc.Document;
                List<UIView> all = uidoc.GetOpenUIViews().ToList();
                // activeId is set only when the resolved document is Revit's active one. For a
                // background document it stays null, so allButActive targets every one of its
                // windows, and only the last-window guard below holds one back.
                ElementId activeId = DocumentTarget.IsActiveDocument(uiapp, doc) ? uidoc.ActiveView?.Id : null;

                List<UIView> targets;
                List<long> notOpen = new List<long>();
                if (allButActive) {
                    // Every open window except the active one (null active = everything).
                    targets = all.Where(u => activeId == null || u.ViewId != activeId).ToList();
                } else {
                    targets = new List<UIView>();
                    // Distinct keeps a repeated id from being closed twice; e.g. viewIds [5, 5, 9]
                    // with only 5 open gives targets [5] and notOpen [9].
                    foreach (long id in ids.Distinct()) {
                        UIView hit = all.FirstOrDefault(x => x.ViewId.GetIdValue() == id);
                        if (hit == null) notOpen.Add(id); else targets.Add(hit);
                    }
                }
                // Close the ACTIVE window last.
                targets = targets.OrderBy(u => activeId != null && u.ViewId == activeId ? 1 : 0).ToList();

                JArray closed = new JArray(), failed = new JArray();
                foreach (UIView uv in targets) {
                    long id = uv.ViewId.GetIdValue();
                    // The name is read before closing, while the window still exists; it is null
                    // when the id does not resolve to a View.
                    string name = (doc.GetElement(uv.ViewId) as View)?.Name;
                    int openCount = 0;
                    // The count is re-read on every pass because each close shrinks it. If the
                    // read throws, openCount stays 0 and the window is reported as failed instead
                    // of closed. Example: three windows open and all targeted, so the first two
                    // close and the third sees a count of 1 and lands in failed.
                    try { openCount = uidoc.GetOpenUIViews().Count; } catch { }
                    if (openCount <= 1) {
                        failed.Add(new JObject { ["viewId"] = id, ["viewName"] = name,
                            ["reason"] = "it is the document's last open view (closing it would close "
                                + "the project; close_project does that)" });
                        continue;
                    }
                    // A failing close is recorded with its exception message, and the loop moves
                    // on to the next window.
                    try {
                        // Suppress dialogs raised while the window is closed.
                        using (new SuppressRevitDialogs(uiapp, 1))
                            uv.Close();
                        closed.Add(new JObject { ["viewId"] = id, ["viewName"] = name });
                    } catch (System.Exception ex) {
                        failed.Add(new JObject { ["viewId"] = id, ["viewName"] = name, ["reason"] = ex.Message });
                    }
                }
                int left = 0;
                // left stays 0 if the count cannot be read.
                try { left = uidoc.GetOpenUIViews().Count; } catch { }
                JObject o = new JObject {
                    ["document"] = doc.Title, ["closedCount"] = closed.Count, ["closed"] = closed,
                    ["openViewCount"] = left
                };
                // notOpenViewIds and failed are added only when non-empty, so clients must treat a
                // missing key as none.
                if (notOpen.Count > 0) o["notOpenViewIds"] = TransformHelpers.ToArray(notOpen);
                if (failed.Count > 0) o["failed"] = failed;
                // The active view is read again here because closing windows can change which view
                // is active.
                View activeNow = DocumentTarget.IsActiveDocument(uiapp, doc) ? uidoc.ActiveView : null;
                if (activeNow != null) o["activeViewId"] = activeNow.Id.GetIdValue();
                return (JToken)o;
            });
        }
    }
}
