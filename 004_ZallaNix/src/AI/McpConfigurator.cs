using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.AI
{
    /// <summary>
    /// Result of a configure call.
    /// </summary>
    public class McpConfigureResult
    {
        public bool Success;
        public string Headline = "";
        public string Detail = "";

        /// <summary>
        /// A null detail becomes an empty string so Detail is never null when built by these
        /// factories.
        /// </summary>
        public static McpConfigureResult Ok(string headline, string detail) =>
            new McpConfigureResult { Success = true, Headline = headline, Detail = detail ?? "" };
        public static McpConfigureResult Fail(string headline, string detail) =>
            new McpConfigureResult { Success = false, Headline = headline, Detail = detail ?? "" };
    }

    /// <summary>
    /// Lightweight snapshot of an MCP-capable host for UI display.
    /// </summary>
    public class McpHostStatus
    {
        public McpHost Host;
        public McpHostState State;
        /// <summary>
        /// Label and Detail default to empty so display code can use them without null checks.
        /// </summary>
        public string Label = "";
        public string Detail = "";
    }

}
