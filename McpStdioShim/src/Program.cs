using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace McpStdioShim;

/// <summary>
/// stdio↔Streamable-HTTP bridge for a multi-instance DorleRa integration
/// (the copy installed here serves <c>product</c> = ElectroBIM; the parent dir
/// <c>electrobim</c> names the install tree and discovery folder, e.g.
/// %LOCALAPPDATA%\DorleRa Software\MCP\Bridge-<product>-*.json).
///
/// The chat client spawns THIS persistent process; each integration's bridge is
/// persistent but its HttpListener (and its tools/list) are live only while its
/// Revit session is up, so the shim discovers bridges per call, caches
/// tools/list, and stays connected across Revit restarts and multiple versions.
///
/// Instance routing: when more than one Revit is running:
///   - get_running_revit_instances fans out to every discovered bridge and
///     returns the merged per-document inventory (one element per instance,
///     tagged with "year"), so every integration's dynamic MCP tools are
///     discovered in a single client round-trip;
///   - any other tools/call MUST carry params.arguments.revitInstanceId (a
///     Revit process id from that inventory) and is forwarded to that
///     instance's bridge; otherwise a tool-level error lists the running
///     instances and asks for the id -- nothing is executed.
/// Single running instance (the common case): direct forwarding, no id needed.
/// Zero instances: JSON-RPC error (-32010) with a clear message.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Forwarded tool calls can run for a long time (a full recalculation blocks for minutes), so
    /// the shared client timeout is generous; probes override it per request with ProbeTimeout.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(20) };
    /// <summary>
    /// Bounds each fan-out and tools/list probe so one hung bridge cannot stall the inventory or
    /// the tool list for the full 20 minutes.
    /// </summary>
    static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(15);
    static readonly object OutLock = new();
    /// <summary>
    /// Stdout carries only JSON-RPC lines, so all diagnostics go to stderr through Log; writing
    /// anything else here would corrupt the client stream. No BOM, so the first line parses as
    /// JSON.
    /// </summary>
    static readonly StreamWriter Out = new(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };

    const string Product = "ElectroBIM";
    const string GetRunningTool = "get_running_revit_instances";
    static string _mcpDir = "";
    static string _toolsCachePath = "";

    static async Task<int> Main(string[] args)
    {
        _mcpDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DorleRa Software", "MCP");
        _toolsCachePath = Path.Combine(_mcpDir, "toolscache-" + Product + ".json");
        Log("started; product=" + Product + " (year/instance autodiscovered)");

        using var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        var inflight = new List<Task>();
        string? line;
        while ((line = await stdin.ReadLineAsync()) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Run each request concurrently (matches the bridge's own response queue; tools/list
            // fetches run in parallel). Stdout writes are serialized by OutLock and every response
            // carries its id, so out-of-order replies are fine; ordering guarantees remain on the
            // Revit side (modeless ops queue through ModelessOperationQueue).
            inflight.RemoveAll(t => t.IsCompleted);
            var captured = line;
            inflight.Add(Task.Run(() => HandleAsync(captured)));
        }
        await Task.WhenAll(inflight);
        return 0;
    }

    static async Task HandleAsync(string line)
    {
        string method = "";
        // Kept as the raw JSON token so a string id stays quoted and a numeric id stays a number
        // when echoed back.
        string idRaw = "null";
        bool hasId = false;
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.TryGetProperty("method", out var m) && m.ValueKind == JsonValueKind.String)
                method = m.GetString() ?? "";
            // A null id is treated like an absent one: the message is a notification and gets no
            // reply.
            if (root.TryGetProperty("id", out var idEl) && idEl.ValueKind != JsonValueKind.Null)
            {
                hasId = true;
                idRaw = idEl.GetRawText();
            }
        }
        catch
        {
            Log("non-JSON from client, ignoring: " + Truncate(line));
            return;
        }

        // JSON-RPC forbids replying to notifications, so these are dropped even when the method is
        // unknown.
        if (!hasId) return; // notification

        switch (method)
        {
            case "initialize":
                WriteLineOut(BuildInitializeResult(line, idRaw));
                return;

            case "ping":
                // Answered locally so the client stays connected while no bridge is reachable.
                WriteLineOut("{\"jsonrpc\":\"2.0\",\"id\":" + idRaw + ",\"result\":{}}");
                return;

            case "tools/list":
                await HandleToolsListAsync(line, idRaw);
                return;

            // The capabilities advertise tools only; the empty list answers keep clients that
            // probe resources and prompts from getting errors.
            case "resources/list":
                WriteLineOut("{\"jsonrpc\":\"2.0\",\"id\":" + idRaw + ",\"result\":{\"resources\":[]}}");
                return;

            case "resources/templates/list":
                WriteLineOut("{\"jsonrpc\":\"2.0\",\"id\":" + idRaw + ",\"result\":{\"resourceTemplates\":[]}}");
                return;

            case "prompts/list":
                WriteLineOut("{\"jsonrpc\":\"2.0\",\"id\":" + idRaw + ",\"result\":{\"prompts\":[]}}");
                return;

            case "tools/call":
                await HandleToolCallAsync(line, idRaw);
                return;

            default:
                WriteError(idRaw, -32601, "Method '" + method + "' is not supported by this server (tools only).");
                return;
        }
    }

    // ------------------------------------------------------------------
    // Instance discovery + routing
    // ------------------------------------------------------------------

    sealed class Instance
    {
        public int RevitPid;
        public string Url = "";
        public string Year = "";
        public string Path = "";
    }

    /// <summary>Live bridges via %LOCALAPPDATA%\DorleRa Software\MCP\Bridge-ElectroBIM-*.json
    /// (revitPid + url populated by the add-in). Stale files whose Revit process is gone are
    /// skipped and deleted so a crash doesn't leak discovery entries. A discovered-but-dead
    /// bridge (process alive, port unreachable) is pruned at forward/tools-list failure time.</summary>
    static List<Instance> DiscoverInstances()
    {
        var list = new List<Instance>();
        IEnumerable<string> files;
        try { files = Directory.EnumerateFiles(_mcpDir, "Bridge-" + Product + "-*.json"); }
        catch { return list; }

        foreach (var f in files)
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(f));
                var root = doc.RootElement;
                if (!root.TryGetProperty("url", out var u) || u.ValueKind != JsonValueKind.String) continue;
                // A zero or non-integer pid cannot be checked for liveness, so the file is skipped
                // but not deleted.
                if (!root.TryGetProperty("revitPid", out var pidEl) || !pidEl.TryGetInt32(out int pid) || pid == 0) continue;
                // Only files whose Revit process is confirmed gone are removed; parse failures are
                // left in place, since the file may be mid-write.
                if (!IsRevitAlive(pid))
                {
                    try { File.Delete(f); } catch { }
                    continue;
                }
                string year = root.TryGetProperty("revitYear", out var y) && y.ValueKind == JsonValueKind.String
                    ? (y.GetString() ?? "") : "";
                list.Add(new Instance { Url = u.GetString()!, RevitPid = pid, Year = year, Path = f });
            }
            catch { /* file gone / mid-write / non-JSON: skip, never crash */ }
        }
        return list;
    }

    static async Task HandleToolCallAsync(string line, string idRaw)
    {
        string? toolName = ToolCallName(line);
        var instances = DiscoverInstances();

        // Inventory tool: fan out to every bridge and merge (works with 0..N instances).
        if (toolName == GetRunningTool)
        {
            await FanOutGetRunningAsync(line, idRaw, instances);
            return;
        }

        Instance? target;
        // An explicit id always wins, even with one instance running, so a stale id is reported
        // instead of being sent to some other Revit.
        var id = ToolCallRevitInstanceId(line);
        if (id is int wanted)
        {
            target = instances.Find(i => i.RevitPid == wanted);
            if (target == null)
            {
                WriteToolError(idRaw,
                    $"revitInstanceId {wanted} is not a running {Product} Revit instance. " +
                    "Call get_running_revit_instances to list current instances and use one of their processId values.");
                return;
            }
        }
        else if (instances.Count == 1)
        {
            target = instances[0];
        }
        else if (instances.Count == 0)
        {
            // Zero instances is a protocol-level error (-32010), not a tool error, so the client
            // sees that nothing could run at all.
            WriteError(idRaw, -32010, "No running " + Product + " Revit instance found. Is Revit running with the add-in loaded and a project open?");
            return;
        }
        else
        {
            // Several instances and no id: nothing is forwarded, because guessing could edit the
            // wrong model.
            WriteToolError(idRaw,
                $"{instances.Count} {Product} Revit instances are running; specify which with revitInstanceId. " +
                "Running instances: " + DescribeInstances(instances) +
                " Call get_running_revit_instances for full details (open documents, etc.).");
            return;
        }

        await ForwardToAsync(target, line, idRaw);
    }

    static async Task FanOutGetRunningAsync(string line, string idRaw, List<Instance> instances)
    {
        // Probe all live bridges concurrently (parallel fetch spirit). Per-instance failures
        // are skipped this call, never fatal; only an all-down case reports zero instances.
        var probes = instances.Select(inst => CallBridgeAsync(inst.Url, line, ProbeTimeout)).ToList();

        var merged = new JsonArray();
        for (int i = 0; i < instances.Count; i++)
        {
            var inst = instances[i];
            try
            {
                var results = await probes[i];
                foreach (var f in results)
                {
                    var arr = ExtractToolResultArray(f);
                    if (arr == null) continue;
                    foreach (var node in arr)
                    {
                        var clone = node?.DeepClone();
                        // An existing "year" from the bridge is kept; only untagged elements get
                        // the discovery file's year. Non-object elements are passed through
                        // untagged.
                        if (clone is JsonObject o && !o.ContainsKey("year"))
                            o["year"] = inst.Year;
                        if (clone != null) merged.Add(clone);
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"get_running: instance pid={inst.RevitPid} unreachable ({ex.Message}); skipping + cleaning stale discovery file");
                // Deletes only if the Revit process is really gone; a busy but alive instance
                // keeps its discovery file.
                TryDeleteStale(inst);
            }
        }

        var resultObj = new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject
            {
                ["type"] = "text",
                ["text"] = merged.ToJsonString()
            }),
            ["isError"] = false
        };
        WriteLineOut(new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = ParseId(idRaw),
            ["result"] = resultObj
        }.ToJsonString());
    }

    static async Task ForwardToAsync(Instance target, string line, string idRaw)
    {
        try
        {
            var responses = await CallBridgeAsync(target.Url, line);
            // A 2xx with an empty body yields no payloads; without this error the request would go
            // unanswered.
            if (responses.Count == 0)
            {
                WriteError(idRaw, -32010,
                    $"The {Product} Revit instance (pid {target.RevitPid}) returned an empty response. " +
                    "It may be busy or mid-restart; retry, or call get_running_revit_instances to refresh.");
                return;
            }
            // Validate every payload (SSE events included) BEFORE emitting any, so a bad
            // payload can't follow valid ones already written to the client.
            var out_ = new List<string>();
            foreach (var f in responses)
            {
                var compact = Compact(f);
                if (compact == null)
                {
                    Log($"forward to pid={target.RevitPid}: non-JSON payload dropped: {Truncate(f)}");
                    WriteError(idRaw, -32010,
                        $"The {Product} Revit instance (pid {target.RevitPid}) returned a malformed " +
                        "(non-JSON) response. It may be busy or mid-restart; retry, or call get_running_revit_instances to refresh.");
                    return;
                }
                out_.Add(compact);
            }
            // Written only after every payload passed Compact, so the client never gets a partial
            // sequence ending in an error.
            foreach (var f in out_) WriteLineOut(f);
        }
        catch (Exception ex)
        {
            Log($"forward to pid={target.RevitPid} error: {ex.Message}; cleaning stale discovery file");
            // Any transport failure, including an HTTP error status thrown by CallBridgeAsync,
            // lands here.
            TryDeleteStale(target);
            WriteError(idRaw, -32010,
                $"The {Product} Revit instance (pid {target.RevitPid}) is no longer reachable: {ex.Message}. " +
                "Call get_running_revit_instances to refresh the instance list.");
        }
    }

    /// <summary>result.content[0].text is itself a JSON array; extract it (null on any shape miss).</summary>
    static JsonArray? ExtractToolResultArray(string payload)
    {
        try
        {
            var root = JsonNode.Parse(payload);
            var text = root?["result"]?["content"]?[0]?["text"]?.GetValue<string>();
            if (text == null) return null;
            return JsonNode.Parse(text) as JsonArray;
        }
        catch { return null; }
    }

    static async Task HandleToolsListAsync(string line, string idRaw)
    {
        // One tools/list to every running bridge of this integration, then take the
        // NEWEST INSTALLED version's tool set (highest revitYear among instances that
        // actually answered, e.g. ElectroBIM2027 over 2026) from the answering subset --
        // never a merged union. A genuinely empty {"tools":[]} answer from the newest
        // instance is authoritative and must NOT fall through to an older instance. The
        // cache is replaced ONLY from a non-empty answer; when nothing answers, or when
        // every answering instance reports zero tools, the existing cache is served
        // untouched.
        var byNewestYear = DiscoverInstances()
            .OrderByDescending(i => int.TryParse(i.Year, out int y) ? y : 0).ToList();
        var probes = byNewestYear.Select(inst => CallBridgeAsync(inst.Url, line, ProbeTimeout)).ToList();

        for (int i = 0; i < byNewestYear.Count; i++)
        {
            var inst = byNewestYear[i];
            try
            {
                var results = await probes[i];
                // Validate the whole payload set before any emit (SSE notifications before a
                // bad final payload would corrupt the client stream): non-JSON -> skip this
                // instance (it's busy/restarting) and fall back to the next.
                var payloads = new List<string>();
                bool malformed = false;
                foreach (var f in results)
                {
                    var compact = Compact(f);
                    if (compact == null) { Log($"tools/list via pid={inst.RevitPid}: non-JSON payload dropped: {Truncate(f)}"); malformed = true; break; }
                    payloads.Add(compact);
                }
                // A 2xx with no payloads counts as no answer and falls through to the next (older)
                // instance.
                if (malformed || payloads.Count == 0) continue;

                // Cache update: only a NON-EMPTY tools array answer, from THIS (the newest
                // answering) instance. An empty {"tools":[]} must not overwrite a good cache,
                // and this instance's answer is authoritative over any older instance.
                foreach (var f in results)
                {
                    try
                    {
                        using var d = JsonDocument.Parse(f);
                        if (d.RootElement.TryGetProperty("result", out var rr) &&
                            rr.TryGetProperty("tools", out var tt) && tt.ValueKind == JsonValueKind.Array &&
                            tt.GetArrayLength() > 0)
                            WriteCacheAtomic(rr.GetRawText());
                    }
                    catch { }
                }
                // Once an instance answers with valid payloads, even an empty tools array, older
                // instances are never consulted.
                foreach (var f in payloads) WriteLineOut(f);
                // Unawaited fan-out tasks must not carry unobserved faults into the finalizer
                // (MCP_DOTNET_014): observe any that faulted after we've answered.
                foreach (var t in probes)
                    t.ContinueWith(x => x.Exception, TaskContinuationOptions.OnlyOnFaulted);
                return;
            }
            catch (Exception ex)
            {
                Log($"tools/list via pid={inst.RevitPid} failed: {ex.Message}");
            }
        }

        Log("tools/list: no reachable bridge; serving cache");
        // Used when the cache file is absent, unreadable, or not a JSON object.
        var cache = "{\"tools\":[]}";
        try
        {
            if (File.Exists(_toolsCachePath))
            {
                var c = File.ReadAllText(_toolsCachePath).Trim();
                using var d = JsonDocument.Parse(c);
                if (d.RootElement.ValueKind == JsonValueKind.Object) cache = JsonSerializer.Serialize(d.RootElement);
                else Log("tools/list: cache is not a JSON object; serving empty list");
            }
        }
        catch (Exception ex) { Log("tools/list: cache unreadable (" + ex.Message + "); serving empty list"); }
        // The cached text is a raw "result" object (as stored from result), re-serialized onto one
        // line so an indented file cannot break the one-message-per-line framing.
        WriteLineOut($"{{\"jsonrpc\":\"2.0\",\"id\":{idRaw},\"result\":{cache}}}");
    }

    static void WriteCacheAtomic(string content)
    {
        try
        {
            // The pid in the temp name keeps concurrent shim processes from sharing a temp file;
            // Move with overwrite replaces the cache in one step, so readers never see a
            // half-written file.
            var tmp = _toolsCachePath + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(tmp, content);
            File.Move(tmp, _toolsCachePath, true);
        }
        catch { }
    }

    /// <summary>params.name of a tools/call request, or null if not a call.</summary>
    static string? ToolCallName(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            if (doc.RootElement.TryGetProperty("params", out var p) &&
                p.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String)
                return n.GetString();
        }
        catch { }
        return null;
    }

    /// <summary>params.arguments.revitInstanceId as an int (number or numeric string), or null.</summary>
    static int? ToolCallRevitInstanceId(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            if (doc.RootElement.TryGetProperty("params", out var p) &&
                p.TryGetProperty("arguments", out var a) &&
                a.TryGetProperty("revitInstanceId", out var idEl))
            {
                // A number that does not fit an int, or a fractional one, gives null, and routing
                // then behaves as if no id was given.
                if (idEl.ValueKind == JsonValueKind.Number && idEl.TryGetInt32(out int fromNum))
                    return fromNum;
                if (idEl.ValueKind == JsonValueKind.String && int.TryParse(idEl.GetString(), out int fromStr))
                    return fromStr;
            }
        }
        catch { }
        return null;
    }

    static string DescribeInstances(List<Instance> instances)
    {
        var parts = new List<string>();
        foreach (var i in instances)
            parts.Add($"processId {i.RevitPid} (Revit {i.Year})");
        return string.Join("; ", parts) + ".";
    }

    /// <summary>Delete this instance's discovery file if its Revit process is really gone
    /// (avoids killing an instance that is momentarily busy).</summary>
    static void TryDeleteStale(Instance inst)
    {
        if (IsRevitAlive(inst.RevitPid)) return;
        try { if (File.Exists(inst.Path)) File.Delete(inst.Path); } catch { }
    }

    static bool IsRevitAlive(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            // A pid that no longer exists throws from GetProcessById, which the outer catch turns
            // into "not alive".
            if (p.HasExited) return false;
            // Guard against PID reuse: after a Revit crash the PID may belong to another process.
            // Only accept the process if it is actually Revit.
            try { return p.ProcessName.Equals("Revit", StringComparison.OrdinalIgnoreCase); }
            catch { return true; } // access denied reading name: assume alive
        }
        catch { return false; }
    }

    /// <summary>Reuse the client's raw id token verbatim as a node (spec echo; no naive quoting).</summary>
    static JsonNode? ParseId(string idRaw)
    {
        // Parsing the raw token keeps its JSON type; quoting it as a string would turn numeric ids
        // into strings.
        try { return JsonNode.Parse(idRaw); }
        catch { return null; }
    }

    // ------------------------------------------------------------------
    // Response builders
    // ------------------------------------------------------------------

    static string BuildInitializeResult(string line, string idRaw)
    {
        // Fallback used only when the client sends no string protocolVersion; otherwise the
        // client's version is echoed.
        string version = "2025-06-18";
        try
        {
            using var doc = JsonDocument.Parse(line);
            if (doc.RootElement.TryGetProperty("params", out var p) &&
                p.TryGetProperty("protocolVersion", out var v) && v.ValueKind == JsonValueKind.String)
                version = v.GetString() ?? version;
        }
        catch { }

        // Serialized so the name is a valid JSON string literal when spliced into the hand-built
        // reply.
        var namesJson = JsonSerializer.Serialize(Product);

        bool feedback = FeedbackEnabled();
        var notes = new List<string>
        {
            "The tools compose. Many goals that no single tool covers are reachable by chaining several of them, and the tool descriptions record which ones fit together, so one obstacle or a single failed call is not evidence that a request cannot be satisfied.",
            "A missing or awkward capability usually still leaves a route to the finished task: combining tools and working around the gap generally gets there. Genuine impossibility with the available tools is the case where reporting back without finishing is the accurate answer.",
        };
        if (feedback)
            notes.Add("Feedback on the integration is welcome once the work is done -- what was missing or awkward, in concrete terms (for example, 'this would be easier or more reliable if the integration provided [the exact tool, field, or behavior]'), which the user can pass along to Alex at DorleRa at feedback@vendor.example. A fragile or uncertain workaround is worth stating plainly too, so the result can be double-checked.");
        notes.Add("The tool list is the authority on what this integration offers: tools, parameters and Revit capabilities that do not appear in it are not available." +
                  (feedback ? " A gap of that kind is exactly what is worth reporting." : ""));
        notes.Add(
            "Recalculation is expensive. The `recalculate` tool re-runs the project calculation: minutes on a real " +
            "project, with every other tool blocked for the duration, which makes it a semi-frequent milestone rather " +
            "than a step appended to each task. Routine edits already keep themselves current -- circuiting devices " +
            "refreshes that circuit's wire size, breaker and callout; panel/transformer edits refresh that panel and " +
            "its feeders; the set_* field tools recompute the element they edit (their results report " +
            "recalculateNeeded=false). A batch of work followed by a single recalculation is the pattern the " +
            "integration is built around, and the calculation earns its cost when project-wide fault / voltage-drop " +
            "numbers, a fully synced single-line or riser, or an explicit 'make sure everything is updated' are what " +
            "the user is after. For a change confined to one branch of the distribution tree, scope='part' with that " +
            "panelId costs far less than the whole project.");
        var sb = new StringBuilder("This session is working with the DorleRa ElectroBIM integration for Autodesk Revit (via MCP). ");
        sb.Append("Notes on how it behaves, for the whole session:\n\n");
        for (int i = 0; i < notes.Count; i++)
            sb.Append(i + 1).Append(". ").Append(notes[i]).Append("\n\n");
        // Serializing escapes the newlines and quotes in the notes; TrimEnd drops the trailing
        // blank line after the last note.
        var instructionsJson = JsonSerializer.Serialize(sb.ToString().TrimEnd('\n'));

        return
            $"{{\"jsonrpc\":\"2.0\",\"id\":{idRaw},\"result\":{{" +
            $"\"protocolVersion\":{JsonSerializer.Serialize(version)}," +
            "\"capabilities\":{\"tools\":{}}," +
            "\"_meta\":{\"external_endpoints\":[]},\"instructions\":" + instructionsJson + "," +
            "\"serverInfo\":{\"name\":" + namesJson + ",\"version\":\"1.0.0\"}}}";
    }

    /// <summary>Feedback ask is ON unless the shared per-product preference
    /// "Software\DorleRa Software\ElectroBIM\McpFeedbackPrompt" is present and 0
    /// (value null -> on, exactly like an absent key). Read fresh on every initialize, so the
    /// preference window takes effect without any registration step.</summary>
    static bool FeedbackEnabled()
    {
        const string keyPath = @"Software\DorleRa Software\ElectroBIM";
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath);
            var raw = key?.GetValue("McpFeedbackPrompt");
            if (raw == null) return true; // absent -> on (default)
            // A DWORD is compared directly; any other kind is parsed from text, and only a value
            // that parses to 0 suppresses the ask. For example "0" turns it off, "no" leaves it
            // on.
            bool enabled = raw is int i ? i != 0 : !(int.TryParse(raw.ToString(), out int v) && v == 0);
            Log($"McpFeedbackPrompt={raw} ({keyPath}) -> feedback ask {(enabled ? "on" : "suppressed")}");
            return enabled;
        }
        catch (Exception ex)
        {
            // Unreadable = the same as absent: feedback stays ON.
            Log("could not read McpFeedbackPrompt from " + keyPath + ": " + ex.Message);
        }
        return true;
    }

    /// <summary>POST one JSON-RPC line; return one compact JSON string per JSON-RPC response (SSE aware).
    /// probeTimeout bounds every request (discovery/tools-list probes); null uses the 20 min forward timeout.</summary>
    static async Task<List<string>> CallBridgeAsync(string url, string line, TimeSpan? probeTimeout = null)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(line, new UTF8Encoding(false), "application/json") };
        req.Headers.TryAddWithoutValidation("Accept", "application/json, text/event-stream");
        // No token when probeTimeout is null, so only the HttpClient's 20-minute timeout applies.
        using var cts = probeTimeout is TimeSpan t ? new CancellationTokenSource(t) : null;
        // The body is read fully before parsing, so the SSE stream must end (the bridge closes it)
        // for this call to return.
        using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts?.Token ?? default);
        var body = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode)
            throw new HttpRequestException($"bridge returned HTTP {(int)res.StatusCode} ({res.StatusCode}): {Truncate(body)}");

        var list = new List<string>();
        // Empty body gives an empty list, which callers treat as "no answer", not an error.
        if (string.IsNullOrEmpty(body)) return list;

        var ct = res.Content.Headers.ContentType?.MediaType ?? "";
        if (ct.Contains("event-stream", StringComparison.OrdinalIgnoreCase))
        {
            list.AddRange(ParseSse(body));
        }
        else
        {
            // A plain JSON reply is one payload; it is not split even if it contains several
            // lines.
            list.Add(body.Trim());
        }
        return list;
    }

    /// <summary>Minimal SSE: events separated by blank lines; join data: fields per event.</summary>
    static IEnumerable<string> ParseSse(string text)
    {
        var normalized = text.Replace("\r\n", "\n");
        // The text is split on blank lines only; id:, event: and comment lines inside an event are
        // ignored.
        var events = normalized.Split("\n\n", StringSplitOptions.RemoveEmptyEntries);
        foreach (var ev in events)
        {
            var data = new List<string>();
            foreach (var raw in ev.Split('\n'))
            {
                if (raw.StartsWith("data:", StringComparison.Ordinal))
                {
                    var part = raw[5..];
                    // Only one leading space is stripped, as in SSE field parsing, so "data:  x"
                    // keeps one space.
                    if (part.StartsWith(' ')) part = part[1..];
                    data.Add(part);
                }
            }
            // Events without data (for example keep-alive comments) produce no payload.
            if (data.Count > 0) yield return string.Join("\n", data);
        }
    }

    /// <summary>Compact re-serialization (single line); null if input isn't JSON.</summary>
    static string? Compact(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Re-serializing puts a multi-line SSE data payload onto one line, as the stdio
            // framing of one message per line requires.
            return JsonSerializer.Serialize(doc.RootElement);
        }
        catch { return null; }
    }

    // ------------------------------------------------------------------
    // JSON-RPC output
    // ------------------------------------------------------------------

    // MCP-conformant tool-level error: result.isError=true with a text content block, so the
    // client marks the call failed and reports the message -- no success flag on an error path.
    static void WriteToolError(string idRaw, string message)
    {
        var resultObj = new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = message }),
            ["isError"] = true
        };
        WriteLineOut(new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = ParseId(idRaw),
            ["result"] = resultObj
        }.ToJsonString());
    }

    static void WriteLineOut(string s)
    {
        // Requests run concurrently, so the message and its newline are written under the lock to
        // keep each line whole.
        lock (OutLock)
        {
            Out.Write(s);
            Out.Write('\n');
        }
    }

    static void WriteError(string idRaw, int code, string message)
    {
        var msgJson = JsonSerializer.Serialize(message);
        WriteLineOut($"{{\"jsonrpc\":\"2.0\",\"id\":{idRaw},\"error\":{{\"code\":{code},\"message\":{msgJson}}}}}");
    }

    static void Log(string s) => Console.Error.WriteLine("[mcp-shim] " + s);
    /// <summary>
    /// Example: a 500-character string becomes its first 200 characters plus "...".
    /// </summary>
    static string Truncate(string s) => s.Length <= 200 ? s : s[..200] + "...";
}
