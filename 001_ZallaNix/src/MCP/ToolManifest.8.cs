using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    internal static partial class ToolManifest
    {
        private static void AddToolsMtoZ(List<JObject> list)
        {
        }
    }
}
