/*
 * Exposes wire size, conduit size and transformer OCP size tables as tool entry points, each of
 * which hands its JSON arguments to the matching service method inside RevitDispatcher.RunAsync
 * and returns that call's task. The dispatcher supplies the uiapp argument when it invokes the
 * lambda. List tools accept a missing request, while Edit tools require one.
 */
using ZallaNix.MCP.CustomizationTables;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class ListWireSizesTool
    {
        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            // A null request becomes an empty JObject, so WireSizeService.List is never called
            // with null and a listing can be asked for without arguments.
            return RevitDispatcher.RunAsync(uiapp => WireSizeService.List(uiapp, args ?? new JObject()));
        }
    }

    internal static class EditWireSizesTool
    {
        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            // Because ExecuteAsync is not async, this exception reaches the caller directly
            // instead of as a faulted task, and nothing is dispatched.
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            return RevitDispatcher.RunAsync(uiapp => WireSizeService.Edit(uiapp, args));
        }
    }

    internal static class ListConduitSizesTool
    {
        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            return RevitDispatcher.RunAsync(uiapp => ConduitSizeService.List(uiapp, args ?? new JObject()));
        }
    }

    internal static class EditConduitSizesTool
    {
        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            return RevitDispatcher.RunAsync(uiapp => ConduitSizeService.Edit(uiapp, args));
        }
    }

    internal static class ListTransformerOcpSizesTool
    {
        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            // An absent request is treated as an empty one, as in the other listings.
            return RevitDispatcher.RunAsync(uiapp => TransformerOcpSizeService.List(uiapp, args ?? new JObject()));
        }
    }

    internal static class EditTransformerOcpSizesTool
    {
        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            // No field of args is checked here, so the request reaches the service unchanged.
            return RevitDispatcher.RunAsync(uiapp => TransformerOcpSizeService.Edit(uiapp, args));
        }
    }
}
