using System;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    /// <summary>
    /// Shared harness for the "start a Revit job now, poll for it later"
    /// pattern used by async tools.
    /// </summary>
    internal static class AsyncToolRunner
    {
        /// <summary>The response `status` an async tool's immediate
        /// acknowledgement carries; its poll tool reports the outcome.</summary>
        public const string StartedStatus = "started";
        public static async Task<JToken> StartAsync(
            string operation,
            JObject startInfo,
            Func<UIApplication, Document> validate,
            Func<UIApplication, JObject> work,
            string op = null)
        {
            // Validation runs on the Revit thread and is awaited, so a throwing validate rejects
            // the call before any job state or marker is written. A null validate, or a null
            // document, gives an unknown workshared state.
            bool? isWorkshared = await RevitDispatcher
                .RunAsync(uiapp => validate?.Invoke(uiapp)?.IsWorkshared)
                .ConfigureAwait(false);

            long job = AsyncJob.Start(operation, startInfo, isWorkshared, op);

            // Every path ends in exactly one Complete: the work's result, a failure built from its
            // exception, or a failure from onNeverRan when the dispatcher drops it. Without this
            // the job would stay running until ForceReset.
            RevitDispatcher.RunDetached(uiapp =>
            {
                JObject result;
                try { result = work(uiapp); }
                catch (Exception ex) { result = FailFrom(operation, startInfo, ex); }

                AsyncJob.Complete(result, job);
            }, onNeverRan: ex => AsyncJob.Complete(Fail(
                operation, startInfo,
                "The operation did not run: " + ex.Message), job));

            // This is the immediate reply, sent before the work has run. Start-info keys are
            // copied last, so they can override status and operation.
            var res = new JObject { ["status"] = StartedStatus, ["operation"] = operation };
            if (op != null) res["op"] = op;
            if (startInfo != null)
                foreach (var p in startInfo.Properties()) res[p.Name] = p.Value.DeepClone();
            res["poll"] = StatusTool;
            return res;
        }

        public const string StatusTool = "async_status";

        public static JObject Fail(string operation, JObject startInfo, string error)
        {
            // This shape is what TrackCompletion counts as failed: success is false and error is
            // present.
            var info = new JObject { ["success"] = false, ["operation"] = operation, ["error"] = error };
            if (startInfo != null)
                foreach (var p in startInfo.Properties()) info[p.Name] = p.Value.DeepClone();
            return info;
        }

        /// <summary>
        /// A failed job's result: an McpException keeps its Code and the
        /// `kind` of its error data; any other exception gets the plain
        /// failure shape.
        /// </summary>
        public static JObject FailFrom(string operation, JObject startInfo, Exception ex)
        {
            var info = Fail(operation, startInfo, ex.Message);

            if (ex is McpException mex)
            {
                info["code"] = mex.Code;
                if (mex.ErrorData is JObject d && d["kind"] != null)
                    info["kind"] = d["kind"].DeepClone();
            }

            return info;
        }
    }
}
