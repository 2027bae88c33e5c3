/*
 * Runs the bridge against a peer that answers as the add-in over a named pipe, and drives it with
 * JSON-RPC posts over HTTP. Each test makes a TestEnv, starts a peer with Addin or a variant of
 * it, starts the bridge on that pipe, and waits on BridgeUrl for the address matching the year and
 * process id it was given. The checks cover the tool list, the forwarding of calls and errors, the
 * manifest cache, and the exit codes of failed starts.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Mcp.Tests;

public class BridgeTests
{
    /// <summary>
    /// Three tools, in the order tools/list must keep. Echo carries the title, read-only flag and
    /// output schema that the first test looks for, and only fail declares revitInstanceId.
    /// </summary>
    internal const string Manifest = """
        [{"name":"echo","title":"Echo","description":"Returns its arguments.","readOnly":true,
          "inputSchema":{"type":"object","properties":{"x":{"type":"integer"}}},"outputSchema":{"type":"object"}},
         {"name":"fail","description":"Always refused.",
          "inputSchema":{"type":"object","properties":{"revitInstanceId":{"type":"integer"}}}},
         {"name":"get_running_revit_instances","description":"This Revit.","inputSchema":{"type":"object"}}]
        """;

    /// <summary>The add-in as the tests play it: the manifest, an echo, and a refusal with code and data.</summary>
    internal static JsonObject Addin(string method, JsonNode? args) => method switch
    {
        "$manifest" => Rpc.Result(JsonNode.Parse(Manifest)),
        "echo" => Rpc.Result(new JsonObject { ["echoed"] = args?.DeepClone() }),
        "fail" => JsonNode.Parse("""{"error":{"code":-32011,"message":"Read-only mode.","data":{"kind":"ReadOnly"}}}""")!.AsObject(),
        _ => Rpc.Result(null)
    };

    [Fact]
    public async Task ServesTheManifestAndForwardsCallsOverThePipe()
    {
        using var env = new TestEnv();
        var peer = env.Peer(Addin);
        var url = await env.BridgeUrl(env.StartBridge("--pipe", peer.Name, "--port", "0", "--year", "2026", "--revit-pid", "42"), "2026", 42);

        var tools = (await Rpc.Post(url, "tools/list"))["result"]!["tools"]!.AsArray();
        Assert.Equal(new[] { "echo", "fail", "get_running_revit_instances" }, tools.Select(t => (string)t!["name"]!));
        Assert.Equal("Echo", (string)tools[0]!["title"]!);
        // The manifest's readOnly flag is expected back as annotations.readOnlyHint.
        Assert.True((bool)tools[0]!["annotations"]!["readOnlyHint"]!);

        // echo's schema has no revitInstanceId, so the routing argument stays out of the pipe call.
        var call = await Rpc.Post(url, "tools/call", JsonNode.Parse("""{"name":"echo","arguments":{"x":5,"revitInstanceId":42}}"""));
        Assert.Equal("""{"x":5}""", peer.Call("echo")!["args"]!.ToJsonString());
        // The echo result is expected twice: as the JSON of the tool's text content and as
        // structuredContent.
        Assert.Equal("""{"echoed":{"x":5}}""", Rpc.ToolText(call)!.ToJsonString());
        Assert.Equal("""{"echoed":{"x":5}}""", call["result"]!["structuredContent"]!.ToJsonString());
    }

    [Fact]
    public async Task AnAddinErrorKeepsItsCodeAndData()
    {
        using var env = new TestEnv();
        var peer = env.Peer(Addin);
        var url = await env.BridgeUrl(env.StartBridge("--pipe", peer.Name, "--year", "2026", "--revit-pid", "42"), "2026", 42);

        // Here revitInstanceId is in fail's schema, so it reaches the peer, as the last assert
        // checks; the add-in's refusal must come back as a JSON-RPC error that keeps code -32011
        // and data.kind.
        var error = (await Rpc.Post(url, "tools/call", JsonNode.Parse("""{"name":"fail","arguments":{"revitInstanceId":42}}""")))["error"]!;
        Assert.Equal(-32011, (int)error["code"]!);
        Assert.Equal("ReadOnly", (string)error["data"]!["kind"]!);
        Assert.Equal(42, (int)peer.Call("fail")!["args"]!["revitInstanceId"]!);
    }

    [Theory]
    [InlineData("""{"result":[]}""")]
    [InlineData("""{"error":{"code":-32603,"message":"Revit is still starting."}}""")]
    public async Task AnEmptyOrFailedManifestFallsBackToTheCache(string manifestAnswer)
    {
        using var env = new TestEnv();
        Directory.CreateDirectory(env.McpDir);
        // The cache file is written before the bridge starts, and its name carries the year that
        // --year passes.
        File.WriteAllText(Path.Combine(env.McpDir, "manifest-ElectroBIM-2026.json"), Manifest);
        // Only $manifest is replaced; other methods still answer through Addin.
        var peer = env.Peer((method, args) => method == "$manifest" ? JsonNode.Parse(manifestAnswer)!.AsObject() : Addin(method, args));
        var url = await env.BridgeUrl(env.StartBridge("--pipe", peer.Name, "--year", "2026", "--revit-pid", "42"), "2026", 42);

        var tools = (await Rpc.Post(url, "tools/list"))["result"]!["tools"]!.AsArray();
        Assert.Equal(new[] { "echo", "fail", "get_running_revit_instances" }, tools.Select(t => (string)t!["name"]!));
    }

    [Theory]
    [InlineData(2, "--port", "0")]
    [InlineData(3, "--pipe", "mcptest-nobody-listens")]
    public async Task BadArgumentsExit2AndAnUnreachablePipeExits3(int exitCode, params string[] args)
    {
        using var env = new TestEnv();
        // A command line with only --port is expected to exit with 2, and one naming a pipe that
        // no peer serves is expected to exit with 3.
        Assert.Equal(exitCode, await TestEnv.ExitCode(env.StartBridge(args)));
    }
}
