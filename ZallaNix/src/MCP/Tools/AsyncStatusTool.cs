using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>async_status — reports the state of the background job.</summary>
    internal static class AsyncStatusTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // reset:true forces a stuck job clear before the status is read.
            if ((bool?)args?["reset"] ?? false) AsyncJob.ForceReset();
            // Status is read without dispatching to the Revit main thread, so it answers even
            // while a calculation holds that thread.
            return Task.FromResult<JToken>(AsyncJob.Status());
        }
    }
}
