/*
 * Exposes the wire ampacity table as tool entry points: one listing, sizing options, adding,
 * editing, deleting and moving ampacity entries, and setting the standard. Each tool passes its
 * JSON arguments unchanged to the matching WireAmpacityService method inside
 * RevitDispatcher.RunAsync, which supplies uiapp when it runs the lambda. Only the listing
 * tolerates a null request.
 */
using System.Threading.Tasks;
using ZallaNix.MCP.CustomizationTables;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class ListWireAmpacitiesTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // Null args is replaced by an empty JObject, so listing needs no request body.
            return RevitDispatcher.RunAsync(uiapp => WireAmpacityService.List(uiapp, args ?? new JObject()));
        }
    }

    internal static class EditWireSizingOptionsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // The throw happens synchronously in ExecuteAsync, before any task exists, so the
            // caller gets the exception directly and the dispatcher never runs.
            if (args == null)
                throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            return RevitDispatcher.RunAsync(uiapp => WireAmpacityService.EditSizingOptions(uiapp, args));
        }
    }

    internal static class AddWireAmpacityTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null)
                throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            // Only the presence of args is checked here; which fields it must carry is up to
            // AddAmpacity.
            return RevitDispatcher.RunAsync(uiapp => WireAmpacityService.AddAmpacity(uiapp, args));
        }
    }

    internal static class EditWireAmpacityTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null)
                throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            return RevitDispatcher.RunAsync(uiapp => WireAmpacityService.EditAmpacity(uiapp, args));
        }
    }

    internal static class DeleteWireAmpacityTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null)
                throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            // The lambda captures args, so its contents are read only when the dispatcher runs the
            // call.
            return RevitDispatcher.RunAsync(uiapp => WireAmpacityService.DeleteAmpacity(uiapp, args));
        }
    }

    internal static class MoveWireAmpacityTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null)
                throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            return RevitDispatcher.RunAsync(uiapp => WireAmpacityService.MoveAmpacity(uiapp, args));
        }
    }

    internal static class SetWireAmpacityStandardTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null)
                throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            // Follows the same shape as the other mutating tools: a null request is rejected, and
            // anything else goes to SetStandard.
            return RevitDispatcher.RunAsync(uiapp => WireAmpacityService.SetStandard(uiapp, args));
        }
    }
}
