using System;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.MCP;

namespace ZallaNix.Tests.McpHost
{
    /// <summary>Raised ExternalEvents are one queue for the process, so the tests that play Revit run one at a time.</summary>
    [CollectionDefinition("Revit", DisableParallelization = true)]
    public class RevitCollection
    {
    }

    /// <summary>Revit as the tests play it: one open project, and the idle loop that runs raised ExternalEvents.</summary>
    internal sealed class RevitSession : IDisposable
    {
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly Task _idle;

        public RevitSession(string title = "Tower")
        {
            var app = new Application("2026");
            Document = new Document(app, title);
            UIApplication = new UIApplication(app) { ActiveUIDocument = new UIDocument(Document) };
            _idle = Task.Run(async () =>
            {
                while (!_stop.IsCancellationRequested)
                {
                    ExternalEvent.RunPending(UIApplication);
                    await Task.Delay(5);
                }
            });
        }

        public Document Document { get; }

        public UIApplication UIApplication { get; }

        /// <summary>Fills the document in one committed transaction, as a user's earlier work would have.</summary>
        public T Fill<T>(Func<Document, T> work)
        {
            using var t = new Transaction(Document, "test setup");
            t.Start();
            T result = work(Document);
            t.Commit();
            return result;
        }

        /// <summary>A pipe request through McpServerHost's own request path; the answer holds result or error.</summary>
        public static Task<JObject> Ask(string method, string args = null) =>
            McpServerHost.AnswerAsync(new JObject { ["id"] = 7, ["method"] = method, ["args"] = args == null ? null : JObject.Parse(args) });

        /// <summary>Asks a tool and returns its result, failing the test on an error answer.</summary>
        public static async Task<JToken> Ok(string tool, string args = "{}")
        {
            var answer = await Ask(tool, args);
            Assert.True(answer["error"] == null, answer["error"]?.ToString());
            return answer["result"];
        }

        /// <summary>Asks a tool and returns its error, failing the test on a result.</summary>
        public static async Task<JToken> Fail(string tool, string args)
        {
            var answer = await Ask(tool, args);
            Assert.True(answer["error"] != null, answer["result"]?.ToString());
            return answer["error"];
        }

        public static string Kind(JToken error) => (string)error["data"]?["kind"];

        /// <summary>Stops the idle loop and waits for it, so no later session's event runs against this UIApplication.</summary>
        public void Dispose()
        {
            _stop.Cancel();
            _idle.Wait();
        }
    }
}
