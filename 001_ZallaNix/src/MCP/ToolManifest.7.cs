using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    internal static partial class ToolManifest
    {
        private static void AddToolsEtoL(List<JObject> list)
        {
        }
    }
}
