/*
 * Validates the request and scheduleId on the calling side, then, inside RevitDispatcher.RunAsync,
 * resolves the target document, requires the id to name a schedule and returns the shared reader's
 * payload, capped at maxRows.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// read_schedule — read a schedule's contents. Bounded: only the first <c>maxResults</c> rows
    /// (default 200) are read into the payload.
    /// </summary>
    internal static class ReadScheduleTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            long? id = args.Value<long?>("scheduleId");
            // The id is checked before dispatching, so a request without it fails without reaching
            // RevitDispatcher.RunAsync.
            if (!id.HasValue)
                throw new McpException(McpErrorCodes.InvalidParams, "scheduleId is required (list_views viewType='Schedule' lists them).");
            int maxRows = ArgParse.ReadMaxResults(args, 200);

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var view = RevitScheduleShared.RequireSchedule(doc, id.Value);
                return RevitScheduleShared.Read(view, maxRows);
            });
        }
    }
}
