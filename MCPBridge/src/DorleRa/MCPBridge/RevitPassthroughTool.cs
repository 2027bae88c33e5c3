using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace DorleRa.MCPBridge;

/// <summary>
/// One manifest entry served as an MCP tool: a call goes over the Revit pipe under the tool's name
/// and the add-in's JSON answer comes back as the tool result. Errors the add-in reports propagate
/// as McpProtocolException, so the client gets their code and data.
/// </summary>
internal sealed class RevitPassthroughTool : McpServerTool
{
    /// <summary>The add-in's own default, ToolManifest.DefaultTimeoutSeconds.</summary>
    private const double DefaultTimeoutSeconds = 60d;

    private readonly bool _hasRevitInstanceId;
    private readonly TimeSpan _timeout;

    public RevitPassthroughTool(string name, string? title, string? description, JsonElement inputSchema,
        bool readOnly, bool destructive, bool idempotent, bool openWorld, bool hasRevitInstanceId,
        double? timeoutSeconds, JsonElement? outputSchema)
    {
        ProtocolTool = new Tool
        {
            Name = name,
            Title = title,
            Description = description,
            InputSchema = inputSchema,
            OutputSchema = outputSchema,
            Annotations = new ToolAnnotations
            {
                Title = title,
                ReadOnlyHint = readOnly,
                DestructiveHint = destructive,
                IdempotentHint = idempotent,
                OpenWorldHint = openWorld
            }
        };
        _hasRevitInstanceId = hasRevitInstanceId;
        _timeout = TimeSpan.FromSeconds(timeoutSeconds ?? DefaultTimeoutSeconds);
    }

    public override Tool ProtocolTool { get; }

    public override IReadOnlyList<object> Metadata => Array.Empty<object>();

    public override async ValueTask<CallToolResult> InvokeAsync(RequestContext<CallToolRequestParams> request,
        CancellationToken cancellationToken = default)
    {
        var args = JsonSerializer.SerializeToNode(request.Params?.Arguments) as JsonObject ?? new JsonObject();
        // revitInstanceId picks the instance in the shim; a tool whose schema lacks it must not get it.
        if (!_hasRevitInstanceId) args.Remove("revitInstanceId");

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(_timeout);
        JsonNode? result;
        try
        {
            result = await (Program.RevitPipe ?? throw new InvalidOperationException("Bridge not connected to Revit pipe."))
                .CallAsync(ProtocolTool.Name, args, cts.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new McpException($"Revit did not answer within {_timeout.TotalSeconds:0} s.");
        }

        var json = JsonSerializer.SerializeToElement(result);
        return new CallToolResult
        {
            Content = [new TextContentBlock { Text = json.GetRawText() }],
            StructuredContent = ProtocolTool.OutputSchema is null ? null : json
        };
    }
}
