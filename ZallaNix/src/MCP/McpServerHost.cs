/*
 * Runs the add-in's side of the MCP link inside Revit. Start builds a per-process pipe name, opens
 * a single-instance named pipe, begins serving it, then launches the bridge process with that pipe
 * name. ServeAsync reads newline-delimited JSON requests and answers each on its own task through
 * AnswerAsync and CallAsync, with a semaphore making each answer line a single uninterrupted
 * write. CallAsync applies the manifest, dangerous-tools and read-only gates, binds the target
 * document, runs the handler under a timeout and records writes. BridgeStatus reads the static
 * state that Start, ServeAsync and Stop maintain.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Segment.Model;
using ZallaNix.MCP.Tools;

namespace ZallaNix.MCP
{
    /// <summary>
    /// The add-in's MCP server: it owns the named pipe the bridge (MCPBridge/DorleRa.MCPBridge
    /// beside this assembly) connects to, starts that bridge, and answers the bridge's requests
    /// (README, "The Revit pipe protocol") by running the named tool.
    /// </summary>
    internal static partial class McpServerHost
    {
        /// <summary>
        /// Also the prefix expected at the start of the assembly name when Start derives the year
        /// for the pipe name.
        /// </summary>
        public const string Product = "ElectroBIM";
        public const int InvalidParams = McpErrorCodes.InvalidParams;
        private const string BridgeName = "DorleRa.MCPBridge";

        /// <summary>
        /// Non-null from the moment Start opens it until Stop disposes it, and Start checks it to
        /// refuse a second start.
        /// </summary>
        private static NamedPipeServerStream _pipe;
        private static Process _bridge;
        /// <summary>
        /// Written by the serving task and read by BridgeStatus on other threads, hence volatile.
        /// </summary>
        private static volatile bool _connected;
        /// <summary>
        /// _problem is set when Start fails and is checked before anything else in BridgeStatus.
        /// _bridgeError holds the bridge's last non-blank stderr line.
        /// </summary>
        private static string _problem, _problemDetail, _bridgeError;
        /// <summary>
        /// Capacity one: only one answer is written to the pipe at a time, so concurrent answers
        /// never interleave bytes within a line.
        /// </summary>
        private static readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The snapshot is always replaced wholesale and handed out only as deep clones, so readers
        /// on other threads never see or change a half-built object.
        /// </summary>
        private static volatile JToken _activeDoc = JValue.CreateNull();

        /// <summary>Evaluation mode: some calculated values carry the trial mark.</summary>
        public static bool IsTrialMode => DMLicense.IsDemo;

        /// <summary>
        /// The demo suffix is trimmed so the quoted mark carries no surrounding spaces.
        /// </summary>
        public static string TrialModeWarning() =>
            Product + " is running in evaluation mode: some calculated values end in \"" + DMLicense.DemoSuffix.Trim()
            + "\". The mark is not part of the value; a license removes it.";

        /// <summary>A fresh property set for an MCP analytics event.</summary>
        public static Properties NewAnalyticsProps() => new Properties();

        /// <summary>The error's kind: an McpException's data.kind, else the exception type name.</summary>
        public static string ErrorKindOf(Exception ex) =>
            (string)((ex as McpException)?.ErrorData as JObject)?["kind"] ?? ex.GetType().Name;

        /// <summary>The active document as the last request saw it; kept for get_running_revit_instances.</summary>
        public static JToken CaptureActiveDocSnapshot(UIApplication uiapp)
        {
            // A null UIApplication, no active UI document or no document all yield a JSON null
            // snapshot.
            Document doc = uiapp?.ActiveUIDocument?.Document;
            _activeDoc = doc == null ? JValue.CreateNull()
                : new JObject { ["title"] = doc.Title, ["pathName"] = doc.PathName ?? "", ["isFamily"] = doc.IsFamilyDocument };
            // The caller gets a clone, so changing it leaves the stored snapshot intact.
            return _activeDoc.DeepClone();
        }

        public static JToken ActiveDocSnapshotJson() => _activeDoc.DeepClone();

        /// <summary>Whether the bridge runs and has connected; otherwise what went wrong.</summary>
        internal sealed class McpBridgeStatus
        {
            public McpBridgeStatus(bool healthy, string headline, string detail)
            {
                Healthy = healthy;
                Headline = headline;
                Detail = detail;
            }

            public bool Healthy { get; }
            public string Headline { get; }
            public string Detail { get; }
        }

        /// <summary>
        /// The checks run in order of severity: a recorded start failure, then never started, then
        /// bridge exited with its exit code and last stderr line, then running but not yet
        /// connected, and only then healthy.
        /// </summary>
        public static McpBridgeStatus BridgeStatus()
        {
            if (_problem != null) return new McpBridgeStatus(false, _problem, _problemDetail);
            if (_bridge == null)
                return new McpBridgeStatus(false, "The AI connection is not running.", "The " + Product + " MCP server was not started in this Revit session.");
            if (_bridge.HasExited)
                return new McpBridgeStatus(false, "The AI connection stopped.", "The MCP bridge exited with code " + _bridge.ExitCode
                    + (_bridgeError != null ? ": " + _bridgeError : "."));
            if (!_connected)
                return new McpBridgeStatus(false, "The AI connection is starting.", "The MCP bridge is running but has not connected to Revit yet.");
            return new McpBridgeStatus(true, "The AI connection is running.", "");
        }

        /// <summary>
        /// Opens the pipe and starts the bridge on it. A missing bridge is reported through
        /// BridgeStatus, not thrown.
        /// </summary>
        public static void Start()
        {
            // A second Start while the pipe exists does nothing; Stop nulls the pipe so Start can
            // run again.
            if (_pipe != null) return;
            _problem = null;
            try
            {
                RevitDispatcher.Initialize();
                AsyncJob.ReportAbandonedFromPreviousSessions();

                string assemblyName = typeof(McpServerHost).Assembly.GetName().Name;
                // Suffix of the assembly name after the product prefix, for example
                // "ElectroBIM2024" gives "2024"; any other name gives "0". Together with the
                // process id this keeps the pipe name distinct per Revit process.
                string year = assemblyName.StartsWith(Product, StringComparison.Ordinal) ? assemblyName.Substring(Product.Length) : "0";
                int pid = Environment.ProcessId;
                string pipeName = "DorleRa." + Product + "." + year + "." + pid;

                string dir = Path.Combine(Path.GetDirectoryName(typeof(McpServerHost).Assembly.Location) ?? "", "MCPBridge");
                string apphost = Path.Combine(dir, BridgeName + (OperatingSystem.IsWindows() ? ".exe" : ""));
                string dll = Path.Combine(dir, BridgeName + ".dll");
                ProcessStartInfo psi;
                // Prefers the bridge's own executable and falls back to running the dll through
                // dotnet.
                if (File.Exists(apphost)) psi = new ProcessStartInfo(apphost);
                else if (File.Exists(dll)) psi = new ProcessStartInfo("dotnet") { ArgumentList = { dll } };
                else
                {
                    _problem = "The MCP bridge is missing.";
                    _problemDetail = "Expected " + apphost + ". Reinstall " + Product + ".";
                    // A missing bridge returns without throwing; the recorded problem is what
                    // BridgeStatus reports.
                    return;
                }
                // The bridge gets the pipe name, the year and Revit's process id on its command
                // line.
                foreach (string a in new[] { "--pipe", pipeName, "--port", "0", "--year", year, "--revit-pid", pid.ToString() })
                    psi.ArgumentList.Add(a);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                // Stderr is redirected so the handler below can keep the bridge's last error line
                // for BridgeStatus.
                psi.RedirectStandardError = true;

                // A maximum of one server instance means a single bridge connection. The
                // Asynchronous option allows the awaited reads and writes in ServeAsync.
                _pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // Serving starts before the bridge launches, so the pipe is already waiting when
                // the bridge connects. The task is not awaited; ServeAsync catches its own
                // exceptions.
                _ = ServeAsync(_pipe);
                _bridge = Process.Start(psi);
                _bridge.ErrorDataReceived += (s, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _bridgeError = e.Data; };
                _bridge.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                _problem = "The AI connection did not start.";
                _problemDetail = ex.Message;
                // Records the failure for BridgeStatus and still rethrows to the caller.
                throw;
            }
        }

        /// <summary>Ends the job and the sync watch and closes the pipe, which makes the bridge exit.</summary>
        public static void Stop()
        {
            // Background jobs and the sync watch are shut down before the pipe closes.
            AsyncJob.OnShutdown();
            McpSyncWatcher.Unsubscribe();
            // Disposing the pipe ends the pending read in ServeAsync, which then marks the link
            // disconnected.
            _pipe?.Dispose();
            _pipe = null;
            _connected = false;
        }

        /// <summary>One bridge connection: each line is a request, answered on its own task.</summary>
        private static async Task ServeAsync(NamedPipeServerStream pipe)
        {
            try
            {
                // Serves exactly one connection; once it ends, the method returns and does not
                // listen again on this pipe.
                await pipe.WaitForConnectionAsync().ConfigureAwait(false);
                _connected = true;
                using (var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true))
                {
                    string line;
                    while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                    {
                        JObject request;
                        // DateParseHandling.None keeps date-like strings as plain strings for the
                        // tools. A line that is not valid JSON is skipped without any answer.
                        try { request = JsonConvert.DeserializeObject<JObject>(line, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }); }
                        catch (JsonException) { continue; }
                        if (request == null) continue;
                        // Each request runs on its own task so a slow tool does not block reading
                        // the next line. Answers can therefore return out of order, and the echoed
                        // id pairs them with their requests.
                        _ = Task.Run(async () =>
                        {
                            // Formatting.None writes the whole answer on one line, escaping any
                            // newlines inside strings, so the trailing "\n" frames exactly one
                            // answer.
                            byte[] bytes = Encoding.UTF8.GetBytes((await AnswerAsync(request).ConfigureAwait(false)).ToString(Formatting.None) + "\n");
                            await _writeLock.WaitAsync().ConfigureAwait(false);
                            try
                            {
                                await pipe.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                                await pipe.FlushAsync().ConfigureAwait(false);
                            }
                            catch (Exception) { }
                            finally { _writeLock.Release(); }
                        });
                    }
                }
            }
            catch (Exception) { }
            // Reached after the bridge closes the pipe, the pipe is disposed, or a read fails.
            _connected = false;
        }

        /// <summary>The answer line for one request: {id, result} or {id, error}.</summary>
        internal static async Task<JObject> AnswerAsync(JObject request)
        {
            // The request's id is echoed as a copy, or JSON null when it is absent.
            var answer = new JObject { ["id"] = request["id"]?.DeepClone() };
            try
            {
                // A null result from the tool becomes JSON null, so a successful answer always has
                // a "result" key.
                answer["result"] = await CallAsync((string)request["method"], request["args"] as JObject).ConfigureAwait(false) ?? JValue.CreateNull();
            }
            catch (Exception ex)
            {
                var mex = ex as McpException;
                // Any exception other than McpException is reported as InternalError with its own
                // message.
                var error = new JObject { ["code"] = mex?.Code ?? McpErrorCodes.InternalError, ["message"] = ex.Message };
                if (mex?.ErrorData is JObject data) error["data"] = data;
                answer["error"] = error;
            }
            return answer;
        }

        /// <summary>
        /// Runs one request: the $ requests, else the named tool, refused when unknown, gated shut,
        /// or a write while the server is read-only.
        /// </summary>
        internal static async Task<JToken> CallAsync(string method, JObject args)
        {
            // The $ requests bypass every gate and need no tool handler.
            if (method == "$manifest") return ToolManifest.Build();
            if (method == "$clientConnected") return JValue.CreateNull();
            // A method must be both in the manifest and in Handlers; either alone is reported as
            // an unknown tool.
            if (!ToolManifest.IsKnownTool(method) || !Handlers.TryGetValue(method, out var handler))
                throw new McpException(-32601, "Unknown tool '" + method + "'.", new JObject { ["kind"] = "UnknownTool" });
            if (ToolManifest.IsDangerousTool(method) && !ToolManifest.AreDangerousToolsEnabled())
                throw new McpException(-32012, method + " is disabled: it needs " + Product + "'s dangerous-tools setting, which only a human can turn on (Customization > User Options).",
                    new JObject { ["kind"] = "DangerousToolsDisabled" });
            // A combined tool's help call counts as read-only, so it passes the read-only gate and
            // is not recorded as a write.
            bool help = OpTool.IsHelpCall(method, args), readOnly = help || ToolManifest.IsReadOnlyTool(method);
            if (!readOnly && McpReadOnly.IsReadOnly())
                throw new McpException(-32011, Product + " MCP is in READ-ONLY mode, so " + method + " (a model-modifying tool) is blocked. Only a human can change it, in Customization > User Options.",
                    new JObject { ["kind"] = "ReadOnly" });

            // Tells the dispatcher whether this call may change the model.
            RevitDispatcher.MarkReadOnlyCall(readOnly);
            double seconds = ToolManifest.TimeoutSecondsFor(method);
            JToken result;
            try
            {
                // The call's units are bound to its target document on Revit's thread before the tool reads its arguments.
                if (!help && !AsyncJob.IsRunning)
                    await RevitDispatcher.RunAsync(uiapp => { try { DocumentTarget.ResolveAny(uiapp, args); } catch { } }).WaitAsync(TimeSpan.FromSeconds(seconds)).ConfigureAwait(false);
                // The same timeout applies separately to the document-binding step above and to
                // the handler, so a call can take up to twice that time. On timeout, WaitAsync
                // stops waiting but does not stop the work running in Revit.
                result = await handler(args ?? new JObject()).WaitAsync(TimeSpan.FromSeconds(seconds)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // The message reports the timeout in seconds and warns that the work may still
                // complete.
                throw new McpException(McpErrorCodes.ServerError, method + " did not finish within " + seconds + " s; it may still complete in Revit.",
                    new JObject { ["kind"] = "Timeout" });
            }
            // recalculate records its own completion; noting it as a write would undo that record.
            if (!readOnly && method != "recalculate") ModelChangeTracker.NoteWrite(method);
            // Only an object result can carry the pending sync notice; other results pass through
            // unchanged.
            McpSyncWatcher.AttachPendingNotice(result as JObject);
            return result;
        }
    }
}
