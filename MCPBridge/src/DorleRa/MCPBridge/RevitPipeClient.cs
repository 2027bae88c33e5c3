using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using ModelContextProtocol;

namespace DorleRa.MCPBridge;

/// <summary>
/// The bridge's end of the Revit named pipe (protocol in the README): one UTF-8 JSON object per
/// line, requests {id, method, args}, answers {id, result} or {id, error}. Calls may overlap; each
/// answer finds its caller by id.
/// </summary>
internal sealed class RevitPipeClient : IAsyncDisposable
{
    private readonly NamedPipeClientStream _pipe;
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonNode?>> _pending = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private long _lastId;

    /// <summary>Raised once when the pipe closes; every call still waiting then fails.</summary>
    public event Action? Disconnected;

    public RevitPipeClient(string pipeName)
    {
        _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
    }

    public async Task ConnectAsync(TimeSpan timeout, CancellationToken ct)
    {
        await _pipe.ConnectAsync(timeout, ct);
        _ = Task.Run(ReadLoopAsync);
    }

    /// <summary>
    /// Sends one request and waits for its answer: the result node, or an McpProtocolException
    /// carrying the add-in's error code, message and data.
    /// </summary>
    public async Task<JsonNode?> CallAsync(string method, JsonNode? args, CancellationToken ct)
    {
        var id = Interlocked.Increment(ref _lastId);
        var answer = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = answer;
        try
        {
            var line = new JsonObject { ["id"] = id, ["method"] = method, ["args"] = args }.ToJsonString() + "\n";
            await _writeLock.WaitAsync(ct);
            try
            {
                await _pipe.WriteAsync(Encoding.UTF8.GetBytes(line), ct);
                await _pipe.FlushAsync(ct);
            }
            finally { _writeLock.Release(); }
            return await answer.Task.WaitAsync(ct);
        }
        finally { _pending.TryRemove(id, out _); }
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            using var reader = new StreamReader(_pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            string? line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                JsonObject? msg;
                try { msg = JsonNode.Parse(line) as JsonObject; } catch { continue; }
                if (msg?["id"] is not JsonValue idNode || !idNode.TryGetValue(out long id) ||
                    !_pending.TryGetValue(id, out var answer)) continue;
                if (msg["error"] is JsonObject error)
                {
                    var ex = new McpProtocolException(error["message"]?.ToString() ?? "Revit reported an error.",
                        (McpErrorCode)(error["code"]?.GetValue<int>() ?? (int)McpErrorCode.InternalError));
                    // The SDK sends Exception.Data back as the JSON-RPC error's data object.
                    if (error["data"] is JsonObject data)
                        foreach (var (key, value) in data) ex.Data[key] = value;
                    answer.TrySetException(ex);
                }
                else answer.TrySetResult(msg["result"]);
            }
        }
        catch { }
        foreach (var answer in _pending.Values)
            answer.TrySetException(new IOException("The Revit pipe closed."));
        Disconnected?.Invoke();
    }

    public ValueTask DisposeAsync() => _pipe.DisposeAsync();
}
