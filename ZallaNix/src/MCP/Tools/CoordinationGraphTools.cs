/*
 * Parses the JSON arguments of the coordination-graph tools (list, insert and edit) and hands the
 * work to CoordinationGraphService inside RevitDispatcher.RunAsync. Each ExecuteAsync checks its
 * arguments first and throws McpException with InvalidParams and a "kind" tag, so bad input fails
 * before the dispatched call is made. Inside that call, every tool resolves the target document
 * from the same args, calls DocumentTarget.EnsureDmConfigured and then the service. ReadCurves
 * serves both insert, where curves are required, and edit, where a null result means the curve set
 * stays as it is.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.MCP.CoordinationGraph;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Reads shared by the coordination-graph tools: the curve list
    /// ([{ panelId, position? } | { instanceId }]) and the family-instance lookup.
    /// </summary>
    internal static class CoordinationGraphToolsShared
    {
        public static List<CoordinationGraphService.CurveRequest> ReadCurves(JObject args, bool required)
        {
            // The null-conditional lets a null args reach the required check. When required is
            // false, a missing or JSON-null curves value returns null, and Edit reads that as
            // "leave the curves unchanged".
            JToken specs = args?["curves"];
            if (specs == null || specs.Type == JTokenType.Null)
            {
                if (!required)
                    return null;
                throw new McpException(McpErrorCodes.InvalidParams,
                    "curves is required: [{panelId, position?} | {instanceId}], in the order to draw them.",
                    new JObject { ["kind"] = "MissingField", ["field"] = "curves" });
            }
            // A single object is rejected, not wrapped into a one-element list.
            if (!(specs is JArray arr))
                throw new McpException(McpErrorCodes.InvalidParams, "curves must be an array of {panelId, position?} | {instanceId}.",
                    new JObject { ["kind"] = "BadType", ["field"] = "curves" });
            var curves = new List<CoordinationGraphService.CurveRequest>();
            int i = 0;
            foreach (var token in arr)
            {
                // The index is formatted before it is incremented, so the first element is
                // reported as "curves[0]: ". Every error about this element starts with that
                // prefix.
                string where = string.Format("curves[{0}]: ", i++);
                if (!(token is JObject o))
                    throw new McpException(McpErrorCodes.InvalidParams, where + "must be an object {panelId, position?} or {instanceId}.",
                        new JObject { ["kind"] = "BadType", ["field"] = "curves" });
                // A missing key casts to null. The checks below therefore see absent selectors as
                // HasValue false.
                long? panelId = (long?)o["panelId"];
                long? instanceId = (long?)o["instanceId"];
                string panelPosition = (string)o["position"];
                // Comparing the two HasValue flags catches both bad cases at once. {} and
                // {panelId:1, instanceId:2} fail, while {panelId:1} and {instanceId:2} pass.
                if (panelId.HasValue == instanceId.HasValue)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        where + "pass panelId (a panel's main or feeder OCP) or instanceId (a device's own breaker), exactly one.",
                        new JObject { ["kind"] = "ConflictingSelectors" });
                // Only a non-empty position on a device is rejected. A panel's position is passed
                // through unparsed.
                if (instanceId.HasValue && !string.IsNullOrEmpty(panelPosition))
                    throw new McpException(McpErrorCodes.InvalidParams, where + "position applies to panels; a device has one breaker.",
                        new JObject { ["kind"] = "BadArgument" });
                // Array order is kept as the drawing order. An empty array returns an empty list
                // here and is not treated as an error.
                curves.Add(new CoordinationGraphService.CurveRequest
                {
                    PanelId = panelId,
                    InstanceId = instanceId,
                    Position = panelPosition
                });
            }
            return curves;
        }

        /// <summary>
        /// Looks up the family instance with the given id. Fails with NotFound if there is
        /// none in the document.
        /// </summary>
        public static FamilyInstance ResolveInstance(Document doc, long id, string field)
        {
            // The "as" cast makes a missing element and a non-FamilyInstance element fail the same
            // way. For field "instanceId" and id 123, the message reads "instanceId 123 is not a
            // family instance in this document."
            var inst = doc.GetElement(id.MakeElementId()) as FamilyInstance;
            if (inst == null)
                throw new McpException(McpErrorCodes.NotFound,
                    string.Format("{0} {1} is not a family instance in this document.", field, id),
                    new JObject { ["kind"] = "NotFound", ["field"] = field });
            return inst;
        }
    }

    /// <summary>
    /// `list_coordination_graphs` — lists coordination graphs. A view, a panel or a device
    /// can narrow the list.
    /// </summary>
    internal static class ListCoordinationGraphsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // All three filters are optional. viewId can combine with either selector, but panelId
            // and instanceId exclude each other.
            var viewId = (long?)args?["viewId"];
            var panelId = (long?)args?["panelId"];
            var instanceId = (long?)args?["instanceId"];
            if (panelId.HasValue && instanceId.HasValue)
                throw new McpException(McpErrorCodes.InvalidParams, "Pass panelId or instanceId, not both.",
                    new JObject { ["kind"] = "ConflictingSelectors" });
            // Defaults to 50 results when maxResults is not given.
            var maxResults = ArgParse.ReadMaxResults(args, 50);
            return RevitDispatcher.RunAsync(uiapp =>
            {
                // The document is resolved inside the dispatched call, from the same args.
                var ui = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(ui);
                return CoordinationGraphService.List(ui.Document, viewId, panelId, instanceId, maxResults);
            });
        }
    }

    /// <summary>
    /// `insert_coordination_graph` — inserts a NEW coordination graph on a drafting view,
    /// either the given one or the active view.
    /// </summary>
    internal static class InsertCoordinationGraphTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null args is rejected up front, because the lines below index args without the
            // null-conditional.
            if (args == null)
                throw new McpException(McpErrorCodes.InvalidParams, "curves and location are required.",
                    new JObject { ["kind"] = "MissingField" });
            var curves = CoordinationGraphToolsShared.ReadCurves(args, required: true);
            // Here location is required (third argument true). The edit tool passes false, so
            // there it may be absent.
            var location = ArgParse.ReadPoint(args["location"], "location", true, 0d, true);
            // The title, subtitle and note values are optional and come back null when absent.
            var title = (string)args["title"];
            var subtitle = (string)args["subtitle"];
            var note = (string)args["note"];
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var ui = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(ui);
                var doc = ui.Document;
                ViewDrafting view;
                // An explicit viewId takes precedence. The active view is used only when no viewId
                // is given and it is a drafting view; otherwise the call fails and the message
                // points to how to find or create one.
                if (args["viewId"] != null)
                    view = OneLineToolsShared.ResolveDraftingView(doc, args);
                else if (doc.ActiveView is ViewDrafting active)
                    view = active;
                else
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "viewId is required: the active view is not a drafting view, and coordination graphs are drawn on drafting views only (list_views viewType='DraftingView'; edit_views op create kind drafting makes one).",
                        new JObject { ["kind"] = "MissingField", ["field"] = "viewId" });
                return CoordinationGraphService.Insert(ui, view, location, curves, title, subtitle, note);
            });
        }
    }

    /// <summary>
    /// `edit_coordination_graph` — changes an existing graph: its curve set, title,
    /// subtitle, note or location. Values the request leaves out are not changed.
    /// </summary>
    internal static class EditCoordinationGraphTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // The null-conditional means a null args fails here with the graphId message. Once
            // graphId is present, args is non-null, so the later args[...] lookups are safe.
            var graphId = (long?)args?["graphId"];
            if (!graphId.HasValue)
                throw new McpException(McpErrorCodes.InvalidParams, "graphId is required (from list_coordination_graphs).",
                    new JObject { ["kind"] = "MissingField", ["field"] = "graphId" });
            var curves = CoordinationGraphToolsShared.ReadCurves(args, required: false);
            var title = (string)args["title"];
            var subtitle = (string)args["subtitle"];
            var note = (string)args["note"];
            // Location is optional here (false) and is null when absent, which means "keep the
            // current location".
            var location = ArgParse.ReadPoint(args["location"], "location", false, 0d, true);
            // Null is the only value that means "unchanged", so an empty-string title still counts
            // as a change. A request where every value is null is rejected instead of running as a
            // no-op.
            if (curves == null && title == null && subtitle == null && note == null && location == null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Provide at least one change: curves, title, subtitle, note or location. To redraw a graph unchanged, use op redraw.",
                    new JObject { ["kind"] = "MissingField" });
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var ui = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(ui);
                // The graph element is looked up inside the dispatched call, so an unknown graphId
                // fails there and not during argument parsing.
                var element = CoordinationGraphService.ResolveGraphElement(ui.Document, graphId.Value);
                return CoordinationGraphService.Edit(ui, element, curves, title, subtitle, note, location);
            });
        }
    }
}
