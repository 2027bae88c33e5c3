/*
 * Result of an MCP configuration attempt, built through the Ok and Fail factories.
 */
namespace ZallaNix.AI
{
    public class McpConfigureResult
    {
        public bool Success;
        public string Headline = "";
        public string Detail = "";

        public static McpConfigureResult Ok(string headline, string detail)
        {
            // A null detail becomes empty; the headline is kept as passed.
            return new McpConfigureResult { Success = true, Headline = headline, Detail = detail ?? "" };
        }

        public static McpConfigureResult Fail(string headline, string detail)
        {
            return new McpConfigureResult { Success = false, Headline = headline, Detail = detail ?? "" };
        }
    }
}
