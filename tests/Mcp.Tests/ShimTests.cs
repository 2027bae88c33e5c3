/*
 * Runs the shim as a child process and checks the path a JSON-RPC call takes: shim stdin, then a
 * bridge over HTTP, then a pipe peer answering as the add-in, and back out on the shim's stdout.
 * Each test builds a TestEnv whose temp data folder the bridges and the shim share, so the shim
 * finds bridges through the discovery files they write there. Every test that needs instances
 * starts them and waits for their discovery files before starting the shim.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Mcp.Tests;

public class ShimTests
{
    /// <summary>Starts a Revit stand-in, a pipe peer playing its add-in, and the bridge between them.</summary>
    static async Task<(int RevitPid, PipePeer Peer)> StartInstance(TestEnv env, string year)
    {
        // The process is named Revit, and its pid is what the bridge gets as --revit-pid, so the
        // shim will count the bridge as belonging to a live Revit.
        var revitPid = env.StartRevit().Id;
        // This instance's own pid is the one reported for get_running_revit_instances; every other
        // method is answered by BridgeTests.Addin.
        var peer = env.Peer((method, args) => method == "get_running_revit_instances"
            ? Rpc.Result(new JsonArray(new JsonObject { ["processId"] = revitPid }))
            : BridgeTests.Addin(method, args));
        // Port 0 is passed, so the address is not known up front and has to be read from the
        // discovery file.
        var bridge = env.StartBridge("--pipe", peer.Name, "--port", "0", "--year", year, "--revit-pid", revitPid.ToString());
        // Only the wait matters here; the url is dropped because the shim finds the bridge by
        // itself.
        await env.BridgeUrl(bridge, year, revitPid);
        return (revitPid, peer);
    }

    /// <summary>
    /// The $$ raw string makes {{ }} the interpolation holes, so single braces stay literal JSON;
    /// arguments is spliced in as raw text and must already be valid JSON.
    /// </summary>
    static JsonNode Call(string tool, string arguments = "{}") =>
        JsonNode.Parse($$"""{"name":"{{tool}}","arguments":{{arguments}}}""")!;

    [Fact]
    public async Task AClientCallTravelsShimBridgePipeAndBack()
    {
        using var env = new TestEnv();
        var (_, peer) = await StartInstance(env, "2026");
        var shim = env.StartShim();

        var init = shim.Request("initialize", JsonNode.Parse("""{"protocolVersion":"2025-06-18"}"""));
        Assert.Equal("2025-06-18", (string)init["result"]!["protocolVersion"]!);
        var tools = shim.Request("tools/list")["result"]!["tools"]!.AsArray();
        Assert.Contains(tools, t => (string)t!["name"]! == "echo");

        // The text of echo's result wraps the arguments under "echoed", so {"x":7} comes back as
        // {"echoed":{"x":7}}.
        var call = shim.Request("tools/call", Call("echo", """{"x":7}"""));
        Assert.Equal("""{"echoed":{"x":7}}""", Rpc.ToolText(call)!.ToJsonString());
        // The peer recorded the same arguments, which shows the call really crossed the pipe.
        Assert.Equal("""{"x":7}""", peer.Call("echo")!["args"]!.ToJsonString());
    }

    [Fact]
    public void WithoutABridgeACallFailsWithMinus32010()
    {
        using var env = new TestEnv();
        // No instance is started, so there is no discovery file and no bridge to forward to.
        var answer = env.StartShim().Request("tools/call", Call("echo"));
        Assert.Equal(-32010, (int)answer["error"]!["code"]!);
    }

    [Fact]
    public void WithoutABridgeAnIndentedToolsCacheIsServedOnOneLine()
    {
        using var env = new TestEnv();
        // The cache is written indented over several lines; Request parses each stdout line as a
        // whole JSON document, so an answer passed through unflattened would fail on its first
        // line, "{".
        Directory.CreateDirectory(env.McpDir);
        File.WriteAllText(Path.Combine(env.McpDir, "toolscache-ElectroBIM.json"), "{\n  \"tools\": [\n    { \"name\": \"echo\" }\n  ]\n}\n");
        var tools = env.StartShim().Request("tools/list")["result"]!["tools"]!.AsArray();
        Assert.Equal("echo", (string)tools[0]!["name"]!);
    }

    [Fact]
    public async Task TwoInstancesNeedAnIdAndTheInventoryMergesBoth()
    {
        using var env = new TestEnv();
        var (pid26, peer26) = await StartInstance(env, "2026");
        var (pid27, peer27) = await StartInstance(env, "2027");
        var shim = env.StartShim();

        // With two instances and no id in the arguments, the refusal arrives as a tool result
        // flagged isError rather than as a JSON-RPC error, and it names both instances.
        var refused = shim.Request("tools/call", Call("echo"))["result"]!;
        Assert.True((bool)refused["isError"]!);
        var text = (string)refused["content"]![0]!["text"]!;
        Assert.Contains($"processId {pid26} (Revit 2026)", text);
        Assert.Contains($"processId {pid27} (Revit 2027)", text);
        // Neither peer saw echo, so the call is refused before anything is forwarded.
        Assert.Null(peer26.Call("echo"));
        Assert.Null(peer27.Call("echo"));

        var inventory = Rpc.ToolText(shim.Request("tools/call", Call("get_running_revit_instances")))!.AsArray();
        // Both sides are sorted because the test does not depend on the order in which the two
        // bridges' answers are merged.
        Assert.Equal(new[] { $"{pid26}/2026", $"{pid27}/2027" }.Order(),
            inventory.Select(i => $"{i!["processId"]}/{i["year"]}").Order());
    }
}
