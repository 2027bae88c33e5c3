namespace ZallaNix.AI
{
    /// <summary>The chat clients the add-in can configure to reach its MCP server.</summary>
    public enum McpHost
    {
        ClaudeDesktop,
        ClaudeCode,
        Codex
    }

    /// <summary>Whether a chat client is installed and set up for the MCP server.</summary>
    public enum McpHostState
    {
        NotInstalled,
        NotConfigured,
        Configured
    }
}
