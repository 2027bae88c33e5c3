namespace ZallaNix.MCP
{
    /// <summary>How a field takes a value that is not one of its options (see McpField.Apply).</summary>
    internal enum CustomValueMode
    {
        None,            // options only
        TypedOnly,       // the text itself is the value
        TypedOrOption,   // an option, or the text itself
        ViaSelectedItem, // the text goes where an option would
        ViaCustomText,   // the sentinel option is chosen, then the text goes in the custom box
        Text,            // ViaCustomText when the field has a custom box, else the text itself
    }
}
