/*
 * Reads and changes the active view of a document chosen by DocumentTarget, each inside the Revit
 * dispatcher. The getter describes whatever view is showing and fails with a NoActiveView conflict
 * when there is none. The setter checks its viewId before dispatching, rejects non-views and
 * templates, and then asks DocumentTarget to activate the view with dialog suppression. From the
 * activation result it reports whether the switch was applied or is pending, or it raises a
 * conflict when activation failed.
 */
using System;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    // ============================================================
    //  get_active_view
    //
    //  Read-only. Answers "what view is the document CURRENTLY showing".
    //
    //  Returns the view's own metadata.
    // ============================================================
    internal static class GetActiveViewTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            return RevitDispatcher.RunAsync(uiapp => {
                Autodesk.Revit.UI.UIDocument uidoc = DocumentTarget.ResolveAny(uiapp, args);
                View v = uidoc.ActiveView;

                // When there is no active view, the getter raises a state conflict with kind
                // NoActiveView instead of returning an empty row.
                if (v == null)
                {
                    throw new McpException(McpErrorCodes.StateConflict, "No active view.",
                        new JObject { ["kind"] = "NoActiveView" });
                }

                // The view's own id is passed as the active id, because the view being described
                // is by definition the active one.
                return (JToken)ViewContextShared.ViewInfo(v, v.Id);
            });
        }
    }

    // ============================================================
    //  set_active_view
    //
    //  Makes a view the active view of a currently-open document.
    // ============================================================
    internal static class SetActiveViewTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // Arguments are validated before dispatching, so a bad request fails without queuing
            // any work on the Revit side.
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            long? viewIdArg = args.Value<long?>("viewId");
            if (viewIdArg == null) throw new McpException(McpErrorCodes.InvalidParams, "viewId is required.");
            long viewId = viewIdArg.Value;

            return RevitDispatcher.RunAsync(uiapp => {
                Autodesk.Revit.UI.UIDocument uiDoc = DocumentTarget.ResolveAny(uiapp, args);
                Document doc = uiDoc.Document;
                View view = doc.GetElement(viewId.MakeElementId()) as View;

                // The error names the type of element actually found at that id, or "no such
                // element" when the id is unused.
                if (view == null)
                {
                    throw new McpException(McpErrorCodes.NotFound,
                        $"viewId {viewId} is not a View (got {doc.GetElement(viewId.MakeElementId())?.GetType().Name ?? "no such element"}).",
                        new JObject { ["kind"] = "NotAView" });
                }
                // Templates are refused before any activation is attempted.
                if (view.IsTemplate)
                    throw new McpException(McpErrorCodes.StateConflict, $"View '{view.Name}' is a view template and cannot be made active.",
                        new JObject { ["kind"] = "ViewIsTemplate" });

                DocumentTarget.ActivationResult activation;
                string activationNote;
                try
                {
                    // Dialog suppression covers only the activation call; any exception it raises
                    // is turned into a ServerError with kind RevitApiFailed.
                    using (new SuppressRevitDialogs(uiapp, 1001))
                    {
                        activation = DocumentTarget.ActivateView(uiapp, doc, view, out activationNote);
                    }
                }
                catch (Exception ex)
                {
                    throw new McpException(McpErrorCodes.ServerError,
                        $"Could not activate view '{view.Name}' ({view.ViewType}): {ex.Message}. " +
                        "Some view kinds (project/system browser, internal views) cannot be made active.",
                        new JObject { ["kind"] = "RevitApiFailed" });
                }

                // Switched requires both an Applied result and the view now active being the
                // requested one; when activation is not Applied, ViewInfo gets no active id.
                bool switched = activation == DocumentTarget.ActivationResult.Applied;
                View active = uiDoc.ActiveView ?? view;
                JObject info = ViewContextShared.ViewInfo(active, switched ? active.Id : null);
                info["requestedViewId"] = view.Id.GetIdValue();
                info["switched"] = switched && active.Id == view.Id;
                info["pending"] = activation == DocumentTarget.ActivationResult.Pending;
                // A Failed result throws after the reply row is built, so that row is discarded
                // and the activation note goes into the error message instead.
                if (activation == DocumentTarget.ActivationResult.Failed)
                {
                    throw new McpException(McpErrorCodes.StateConflict,
                        $"Could not switch to view '{view.Name}': {activationNote}",
                        new JObject { ["kind"] = "DocumentNotActivatable", ["requestedViewId"] = view.Id.GetIdValue() });
                }
                // The note is attached only when activation returned one.
                if (activationNote != null) info["note"] = activationNote;
                return (JToken)info;
            });
        }
    }
}
