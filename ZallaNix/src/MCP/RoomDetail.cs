namespace ZallaNix.MCP.Tools
{
    /// <summary>How much a room or space summary carries: ids only, the standard fields, or everything.</summary>
    internal enum RoomDetail { Ids, Standard, Complete }
}
