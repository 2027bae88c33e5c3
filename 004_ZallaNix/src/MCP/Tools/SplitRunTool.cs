/*
 * Splits a conduit or cable tray run: RunKinds.RouteAsync looks up the element named by elementId,
 * and the kind it reports picks MepCurveShared.SplitRunAsync typed to Conduit or CableTray.
 */
using System.Threading.Tasks;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// `split_run` — split a conduit/cable-tray run. Routes on the run kind.
    /// </summary>
    internal static class SplitRunTool
    {
        /// <summary>
        /// RouteAsync passes only the kinds KindOf returns, "conduit" or "cableTray", so the
        /// default arm is hit only if KindOf gains a kind that this switch lacks.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args) =>
            RunKinds.RouteAsync(args, "split_run", kind => kind switch
            {
                "conduit"   => a => MepCurveShared.SplitRunAsync<Conduit>(a, ConduitShared.Kind),
                "cableTray" => a => MepCurveShared.SplitRunAsync<CableTray>(a, CableTrayShared.Kind),
                _ => throw new McpException(McpErrorCodes.InternalError, "split_run: no implementation for " + kind),
            });
    }
}
