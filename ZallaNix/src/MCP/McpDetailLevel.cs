namespace ZallaNix.MCP
{
    /// <summary>How much a describe tool returns: standard (default), complete, or edit (with options and edit metadata).</summary>
    internal enum McpDetailLevel { Standard, Complete, Edit }
}
