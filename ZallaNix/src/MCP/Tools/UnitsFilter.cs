using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP;

namespace ZallaNix.MCP.Tools
{
    // Reads the "units" argument: "both" (default), "imperial" or "metric".
    internal static class UnitsFilter
    {
        public static string Read(JObject args)
        {
            // A missing or null args, or a missing units value, reads as "both"; case and
            // surrounding spaces are ignored.
            var raw = (args?.Value<string>("units") ?? "both").Trim().ToLowerInvariant();
            if (raw != "both" && raw != "imperial" && raw != "metric")
                throw new McpException(McpErrors.InvalidParams, "units must be 'both' (default), 'imperial' or 'metric'.");
            return raw;
        }

        // Returns its input unchanged; kept so existing `UnitsFilter.Apply(...)` call sites keep compiling.
        public static JToken Apply(JToken token, string units) => token;
    }
}
