using System.Threading.Tasks;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// `connect_runs` — connect a run, dispatching on the run kind:
    /// conduit (with the sweep-after-connect option),
    /// cable tray (bend radius ignored with a note).
    /// </summary>
    internal static class ConnectRunsTool
    {
        /// <summary>
        /// The kind comes from RunKinds.KindOf, so the default arm fires only for a kind KindOf
        /// returns that has no arm here. Conduit gets the sweep-after-connect option built from
        /// args, and cable tray a note that bend radius is ignored.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args) =>
            RunKinds.RouteAsync(args, "connect_runs", kind => kind switch
            {
                "conduit"   => a => MepCurveShared.ConnectRunAsync<Conduit>(
                                               a, ConduitShared.Kind, ConduitShared.SweepAfterConnect(a)),
                "cableTray" => a => MepCurveShared.ConnectRunAsync<CableTray>(
                                               a, CableTrayShared.Kind, CableTrayShared.NoteIgnoredBendRadius(a)),
                _ => throw new McpException(McpErrorCodes.InternalError, "connect_runs: no implementation for " + kind),
            });
    }
}
