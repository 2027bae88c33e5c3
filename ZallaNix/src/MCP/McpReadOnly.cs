using ZallaNix.Customization;

namespace ZallaNix.MCP
{
    /// <summary>
    /// Read on every call, so a change to the option takes effect without a restart.
    /// </summary>
    internal static class McpReadOnly
    {
        /// <summary>True when the read-only toggle is on.</summary>
        public static bool IsReadOnly()
        {
            return UserOptions.McpReadOnly;
        }
    }
}
