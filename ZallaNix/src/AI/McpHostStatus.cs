/*
 * Pairs an McpHost with its state and display label and detail.
 */
namespace ZallaNix.AI
{
    public class McpHostStatus
    {
        public McpHost Host;
        public McpHostState State;
        public string Label = "";
        public string Detail = "";
    }
}
