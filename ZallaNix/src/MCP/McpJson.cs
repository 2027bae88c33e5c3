using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>Small JSON builders shared by the tools.</summary>
    internal static class McpJson
    {
        public static JArray Ids(IEnumerable<long> ids) => new JArray((ids ?? Enumerable.Empty<long>()).Select(i => new JValue(i)));

        /// <summary>The string <paramref name="get"/> returns, or null when it throws.</summary>
        public static string StrOrNull(Func<string> get)
        {
            try { return get(); } catch { return null; }
        }
    }
}
