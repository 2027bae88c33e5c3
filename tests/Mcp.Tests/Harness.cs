using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Mcp.Tests;

/// <summary>
/// One test's world: a temp LocalApplicationData (XDG_DATA_HOME) shared by the bridges and the
/// shim it starts, and every child process, killed on dispose.
/// </summary>
sealed class TestEnv : IDisposable
{
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
    readonly List<Process> _children = new();
    readonly List<PipePeer> _peers = new();
    readonly string _root = Directory.CreateTempSubdirectory("mcptest").FullName;

    public string McpDir => Path.Combine(_root, "DorleRa Software", "MCP");

    /// <summary>Starts sleep under the name Revit: the shim keeps only bridges whose revitPid is a live "Revit".</summary>
    public Process StartRevit()
    {
        var exe = Path.Combine(_root, "Revit");
        // A link, not a copy: a copy just written cannot be started ("Text file busy") while a
        // process forked meanwhile by a parallel test still holds its write handle.
        if (!File.Exists(exe)) File.CreateSymbolicLink(exe, "/bin/sleep");
        var p = Track(Process.Start(exe, "600"));
        Assert.Equal("Revit", p.ProcessName);
        return p;
    }

    public PipePeer Peer(Func<string, JsonNode?, JsonObject> reply)
    {
        var peer = new PipePeer(reply);
        _peers.Add(peer);
        return peer;
    }

    public Process StartBridge(params string[] args) => StartDotnet("DorleRa.MCPBridge.dll", args, false);

    public Shim StartShim() => new(StartDotnet("ElectroBIMMcpShim.dll", Array.Empty<string>(), true));

    /// <summary>Waits for the bridge's discovery file and returns its url.</summary>
    public async Task<string> BridgeUrl(Process bridge, string year, int revitPid)
    {
        var file = Path.Combine(McpDir, $"Bridge-ElectroBIM-{year}-{revitPid}.json");
        for (var sw = Stopwatch.StartNew(); sw.Elapsed < Wait && !bridge.HasExited; await Task.Delay(100))
            try { return (string)JsonNode.Parse(File.ReadAllText(file))!["url"]!; } catch (IOException) { }
        bridge.Kill();
        throw new TimeoutException("no discovery file; bridge stderr: " + bridge.StandardError.ReadToEnd());
    }

    public static async Task<int> ExitCode(Process p)
    {
        using var cts = new CancellationTokenSource(Wait);
        await p.WaitForExitAsync(cts.Token);
        return p.ExitCode;
    }

    Process StartDotnet(string dll, string[] args, bool stdin)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = stdin, RedirectStandardError = true, RedirectStandardInput = stdin };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["XDG_DATA_HOME"] = _root;
        return Track(Process.Start(psi));
    }

    Process Track(Process? p) { _children.Add(p!); return p!; }

    public void Dispose()
    {
        foreach (var p in _children)
            try { p.Kill(entireProcessTree: true); p.WaitForExit(5000); } catch { }
        foreach (var peer in _peers) peer.Dispose();
        try { Directory.Delete(_root, true); } catch { }
    }
}

/// <summary>
/// The add-in's end of the pipe, played by the test: answers each request with the reply the
/// test gives ({result} or {error}) and records what arrived.
/// </summary>
sealed class PipePeer : IDisposable
{
    public string Name { get; } = "mcptest-" + Guid.NewGuid().ToString("N");
    public ConcurrentQueue<JsonObject> Received { get; } = new();
    readonly NamedPipeServerStream _server;

    public PipePeer(Func<string, JsonNode?, JsonObject> reply)
    {
        _server = new NamedPipeServerStream(Name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        _ = Task.Run(async () =>
        {
            await _server.WaitForConnectionAsync();
            using var reader = new StreamReader(_server, leaveOpen: true);
            using var writer = new StreamWriter(_server, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
            while (await reader.ReadLineAsync() is string line)
            {
                var request = JsonNode.Parse(line)!.AsObject();
                Received.Enqueue(request);
                var answer = reply((string)request["method"]!, request["args"]);
                answer["id"] = request["id"]!.DeepClone();
                await writer.WriteAsync(answer.ToJsonString() + "\n");
            }
        });
    }

    public JsonObject? Call(string method) => Received.LastOrDefault(r => (string?)r["method"] == method);

    public void Dispose() => _server.Dispose();
}

/// <summary>A running shim: JSON-RPC lines on its stdin, answers read back by id.</summary>
sealed class Shim
{
    readonly Process _process;
    readonly BlockingCollection<string> _lines = new();
    int _id;

    public Shim(Process process)
    {
        _process = process;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public JsonNode Request(string method, JsonNode? @params = null)
    {
        var id = ++_id;
        _process.StandardInput.WriteLine(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = @params }.ToJsonString());
        _process.StandardInput.Flush();
        while (_lines.TryTake(out var line, TimeSpan.FromSeconds(30)))
            if (JsonNode.Parse(line) is { } answer && (int?)answer["id"] == id) return answer;
        throw new TimeoutException($"shim gave no answer to {method}");
    }
}

static class Rpc
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Posts one JSON-RPC request to a bridge; returns its answer (plain JSON or the SSE data line).</summary>
    public static async Task<JsonNode> Post(string url, string method, JsonNode? @params = null)
    {
        var body = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = method, ["params"] = @params }.ToJsonString();
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        req.Headers.TryAddWithoutValidation("Accept", "application/json, text/event-stream");
        using var res = await Http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        var data = text.Split('\n').FirstOrDefault(l => l.StartsWith("data:"));
        return JsonNode.Parse(data?[5..] ?? text)!;
    }

    /// <summary>The text of a tool result's first content block, parsed.</summary>
    public static JsonNode? ToolText(JsonNode answer) => JsonNode.Parse((string)answer["result"]!["content"]![0]!["text"]!);

    public static JsonObject Result(JsonNode? result) => new() { ["result"] = result };
}
