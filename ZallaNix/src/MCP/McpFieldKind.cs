namespace ZallaNix.MCP
{
    /// <summary>What a field holds; written to the field's "kind".</summary>
    internal enum McpFieldKind { Enum, Text, Number, Calculated, ReadOnly }
}
