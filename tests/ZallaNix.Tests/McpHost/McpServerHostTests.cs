/*
 * Drives McpServerHost through RevitSession, which sends pipe-style requests and returns their
 * answers, and once through the real bridge the host starts over HTTP. The tests cover the tool
 * manifest, refusals, unit handling, read-only mode and the whole chain from the client to the
 * tool. They belong to the "Revit" collection because UserOptions and the host are shared by the
 * whole process.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.Customization;
using ZallaNix.MCP;
using static ZallaNix.Tests.Tools.ModelKit;

namespace ZallaNix.Tests.McpHost
{
    /// <summary>McpServerHost's request path, from a pipe request to the tool's answer, and the whole chain through the bridge.</summary>
    [Collection("Revit")]
    public class McpServerHostTests
    {
        /// <summary>
        /// args is JSON text, or null for a request without arguments.
        /// </summary>
        private static Task<JObject> Ask(string method, string args = null) => RevitSession.Ask(method, args);

        [Fact]
        public async Task TheManifestListsEveryHandledToolOnceWithASchemaAndNoInternalMarkers()
        {
            // The $manifest request answers with the list of tools in result.
            var tools = (JArray)(await Ask("$manifest"))["result"];
            var names = tools.Select(t => (string)t["name"]).ToList();
            // Names must be unique: the distinct count equals the full count.
            Assert.Equal(names.Count, names.Distinct().Count());
            Assert.All(tools, t =>
            {
                Assert.Equal("object", (string)t["inputSchema"]["type"]);
                // The internal markers _gate and _ops must be removed from what the client sees.
                Assert.Null(t["_gate"]);
                Assert.Null(t["_ops"]);
            });
            // Gated tools stay out of the list while the dangerous-tools setting is off.
            var handled = McpServerHost.Handlers.Keys.OrderBy(n => n, StringComparer.Ordinal);
            // The handled tools, sorted ordinally, must equal the listed names plus the dangerous
            // ones, so the list is exactly the handlers that are not gated.
            Assert.Equal(handled, names.Concat(McpServerHost.Handlers.Keys.Where(ToolManifest.IsDangerousTool)).OrderBy(n => n, StringComparer.Ordinal));
            // For each tool with op handlers, the ops named in its manifest entry and the ops it
            // handles must be the same set.
            Assert.All(McpServerHost.OpHandlers, t => Assert.Equal(
                ToolManifest.OpsOf(t.Key).Select(o => (string)o["op"]).OrderBy(n => n, StringComparer.Ordinal),
                t.Value.Keys.OrderBy(n => n, StringComparer.Ordinal)));
            Assert.Contains("get_running_revit_instances", names);
            Assert.Contains("async_status", names);
        }

        [Fact]
        public async Task UnknownAndGatedToolsAreRefusedWithTheirCodes()
        {
            var unknown = await Ask("no_such_tool", "{}");
            // The answer carries the request's id back; the test expects 7 from RevitSession.
            Assert.Equal(7, (int)unknown["id"]);
            Assert.Equal(-32601, (int)unknown["error"]["code"]);

            // Any dangerous handler will do; the refusal depends on the dangerous-tools setting
            // being off in this process.
            string gated = McpServerHost.Handlers.Keys.First(ToolManifest.IsDangerousTool);
            var refused = (await Ask(gated, "{}"))["error"];
            Assert.Equal(-32012, (int)refused["code"]);
            Assert.Equal("DangerousToolsDisabled", (string)refused["data"]["kind"]);
        }

        [Fact]
        public async Task AFirstCallReadsItsLengthsInItsDocumentsUnits()
        {
            using var revit = new RevitSession();
            var box = Place(revit, Family(revit, "Box", BuiltInCategory.OST_GenericModel, "A")[0], XYZ.Zero);
            // The document's length unit is switched to meters through the tool itself before the
            // move.
            await RevitSession.Ok("edit_project_settings", """{"op":"units","specs":[{"spec":"Length","unit":"Meters"}]}""");

            await RevitSession.Ok("transform_elements", $$"""{"op":"move","elementIds":[{{box.Id.Value}}],"translation":{"x":1,"y":0} }""");
            // The move of 1 is read as meters and stored in internal feet: 1 / 0.3048 ≈ 3.280840.
            Assert.Equal(1 / 0.3048, ((LocationPoint)box.Location).Point.X, 6);
        }

        [Fact]
        public async Task ReadOnlyModeAnswersOpHelpAndRefusesTheOtherOps()
        {
            // The option is process-wide, so its old value is kept and restored in finally,
            // otherwise it would leak into later tests.
            bool was = UserOptions.McpReadOnly;
            UserOptions.McpReadOnly = true;
            try
            {
                Assert.True(McpReadOnly.IsReadOnly(), "read-only mode did not switch on");
                // Read-only mode still answers op help with the list of ops.
                Assert.NotEmpty((await RevitSession.Ok("edit_circuits", """{"op":"help"}"""))["ops"]);
                Assert.Equal("ReadOnly", RevitSession.Kind(await RevitSession.Fail("edit_circuits", """{"op":"create"}""")));
            }
            finally
            {
                UserOptions.McpReadOnly = was;
            }
        }

        [Fact]
        public async Task AClientCallsAToolOverHttpThroughTheBridgeTheHostStarts()
        {
            using var revit = new RevitSession();
            // The deployed layout: the bridge in MCPBridge beside the add-in.
            string baseDir = AppContext.BaseDirectory, bridgeDir = Path.Combine(baseDir, "MCPBridge");
            Directory.CreateDirectory(bridgeDir);
            foreach (string file in Directory.GetFiles(baseDir))
                if (!File.Exists(Path.Combine(bridgeDir, Path.GetFileName(file))))
                    File.CreateSymbolicLink(Path.Combine(bridgeDir, Path.GetFileName(file)), file);
            // The host runs in this test process, so the discovery file is named with Product,
            // year 2026 and this process's id.
            string discovery = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DorleRa Software", "MCP", $"Bridge-{McpServerHost.Product}-2026-{Environment.ProcessId}.json");

            McpServerHost.Start();
            try
            {
                string url = null;
                // Polls up to 300 × 100 ms, about 30 s; IOException also covers a file or folder
                // not created yet.
                for (int i = 0; i < 300 && url == null; i++, await Task.Delay(100))
                    try { url = (string)JObject.Parse(File.ReadAllText(discovery))["url"]; } catch (IOException) { }
                // On timeout, the failure message carries the bridge's status detail.
                Assert.True(url != null, McpServerHost.BridgeStatus().Detail);

                // The client initializes first, as MCP requires, before calling a tool.
                await Post(url, "initialize", """{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"test","version":"1"}}""");
                var call = await Post(url, "tools/call", """{"name":"list_documents","arguments":{}}""");
                var answer = JObject.Parse((string)call["result"]["content"][0]["text"]);
                Assert.Equal("Tower", (string)answer["documents"].Single()["title"]);
                Assert.True(McpServerHost.BridgeStatus().Healthy);
            }
            finally
            {
                // Stop runs in finally, so the bridge does not outlive a failed test.
                McpServerHost.Stop();
            }
        }

        private static async Task<JObject> Post(string url, string method, string parameters)
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var body = new JObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = method, ["params"] = JObject.Parse(parameters) };
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json") };
            request.Headers.TryAddWithoutValidation("Accept", "application/json, text/event-stream");
            using var response = await http.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            string data = text.Split('\n').FirstOrDefault(l => l.StartsWith("data:"));
            // A plain JSON body is parsed as it is; for an SSE body the first "data:" line is
            // used, with its five-character prefix cut off.
            return JObject.Parse(data?.Substring(5) ?? text);
        }
    }
}
