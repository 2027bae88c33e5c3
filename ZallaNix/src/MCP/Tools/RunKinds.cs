using System;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// connect_runs and split_run take any run — conduit or cable tray. The run named by
    /// elementId is looked up, its kind is determined, and the call is handed to the
    /// implementation for that kind.
    /// </summary>
    internal static class RunKinds
    {
        private const string Kinds = "conduit or cable tray";

        public static async Task<JToken> RouteAsync(JObject args, string tool,
            Func<string, Func<JObject, Task<JToken>>> byKind)
        {
            if (args is null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            // A missing or null elementId yields null and is rejected as an invalid parameter
            // before any Revit work.
            var id = args.Value<long?>("elementId");
            if (id is null) throw new McpException(McpErrorCodes.InvalidParams, "elementId is required.");
            // Only the kind is resolved on the Revit thread here; the chosen implementation does
            // its own lookup and write in a later dispatch.
            var kind = await RevitDispatcher.RunAsync(uiapp =>
            {
                var e = DocumentTarget.Resolve(uiapp, args).Document.GetElement(id.Value.MakeElementId());
                if (e is null)
                    throw new McpException(McpErrorCodes.NotFound, $"elementId {id.Value} does not exist.",
                        new JObject { ["kind"] = "NotFound" });
                // Null means neither conduit nor cable tray, reported as NotARun with the category
                // name, or the type name when there is no category.
                var k = KindOf(e);
                if (k is null)
                    throw new McpException(McpErrorCodes.NotFound,
                        $"{tool}: elementId {id.Value} ({e.Category?.Name ?? e.GetType().Name}) is not a {Kinds}.",
                        new JObject { ["kind"] = "NotARun", ["elementId"] = id.Value });
                return k;
            }).ConfigureAwait(false);
            // The kind string must match a case in the caller's switch; an unmatched kind throws
            // an internal error rather than a parameter error.
            return await byKind(kind)(args).ConfigureAwait(false);
        }

        private static string KindOf(Element e)
        {
            // The returned strings are the keys the connect_runs and split_run switches match on,
            // so renaming one here means renaming it there too.
            if (e is Conduit) return "conduit";
            if (e is CableTray) return "cableTray";
            return null;
        }
    }

    /// <summary>
    /// connect_runs: conduit runs are connected and then swept; cable tray runs are
    /// connected with a note that a bend radius does not apply to them.
    /// </summary>
    internal static class ConnectRunsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args) =>
            RunKinds.RouteAsync(args, "connect_runs", kind => kind switch
            {
                "conduit" => a => MepCurveShared.ConnectRunAsync<Conduit>(a, ConduitShared.Kind,
                    ConduitShared.SweepAfterConnect(a)),
                "cableTray" => a => MepCurveShared.ConnectRunAsync<CableTray>(a, CableTrayShared.Kind,
                    CableTrayShared.NoteIgnoredBendRadius(a)),
                _ => throw new McpException(McpErrorCodes.InternalError, $"connect_runs: no implementation for {kind}")
            });
    }

    /// <summary>
    /// split_run: splits a conduit or cable tray run.
    /// </summary>
    internal static class SplitRunTool
    {
        public static Task<JToken> ExecuteAsync(JObject args) =>
            RunKinds.RouteAsync(args, "split_run", kind => kind switch
            {
                "conduit" => a => MepCurveShared.SplitRunAsync<Conduit>(a, ConduitShared.Kind),
                "cableTray" => a => MepCurveShared.SplitRunAsync<CableTray>(a, CableTrayShared.Kind),
                _ => throw new McpException(McpErrorCodes.InternalError, $"split_run: no implementation for {kind}")
            });
    }
}
