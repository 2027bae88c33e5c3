namespace ZallaNix.MCP
{
    /// <summary>How much wrapper each described field carries: full {key, label, current} or lean {key, value}.</summary>
    internal enum McpFieldShape { Full, Lean }
}
