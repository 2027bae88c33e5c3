using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Server;

namespace DorleRa.MCPBridge;

internal static class ManifestLoader
{
    private const string ManifestToolName = "$manifest";

    public static async Task<List<McpServerTool>> LoadAsync(string product, string year, CancellationToken ct)
    {
        // Read the current manifest from Revit. Revit returns every tool's name, title,
        // description, JSON input schema and output schema, with its hint flags -- so this
        // bridge's tool set is always in sync with whatever Revit shipped. Revit is the single
        // source of truth; the cache below is only a fallback for when Revit can't be reached
        // at spawn time.
        var cachePath = CachePath(product, year);
        JsonNode? manifest = null;
        try
        {
            manifest = await (Program.RevitPipe ?? throw new InvalidOperationException("Bridge not connected to Revit pipe."))
                .CallAsync(ManifestToolName, null, ct);
            // Only a non-empty array is cached. A null result or a non-array result takes the same
            // fallback path as an empty one.
            if (manifest is JsonArray ja && ja.Count > 0)
            {
                // Failing to write the cache does not fail the load; the freshly fetched manifest
                // is still used.
                try { File.WriteAllText(cachePath, manifest.ToJsonString()); } catch { }
            }
            else
            {
                // An empty manifest is a startup failure, not "this server has no tools":
                // it is never persisted over a good cache, so prefer whatever is cached.
                Console.Error.WriteLine("[bridge] tool manifest came back empty; keeping any existing cache.");
                // If there is no cache or the cache is unreadable, the empty or invalid manifest
                // stays in place, which yields zero tools and makes the caller retry.
                try { if (File.Exists(cachePath)) manifest = JsonNode.Parse(File.ReadAllText(cachePath)); } catch { }
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[bridge] tool manifest fetch failed ({ex.Message}); serving cached manifest if present.");
            try { if (File.Exists(cachePath)) manifest = JsonNode.Parse(File.ReadAllText(cachePath)); } catch { }
        }

        var tools = new List<McpServerTool>();
        if (manifest is JsonArray arr)
        {
            foreach (var node in arr)
            {
                // Entries that are not objects or that have no name are skipped silently instead
                // of failing the whole manifest.
                if (node is not JsonObject entry) continue;
                var name = entry["name"]?.GetValue<string>();
                if (string.IsNullOrEmpty(name)) continue;

                var description = entry["description"]?.GetValue<string>();
                var title = entry["title"]?.GetValue<string>();
                var readOnly = TryBool(entry["readOnly"]);
                var destructive = TryBool(entry["destructive"]);
                // When idempotent is absent it takes the readOnly value. openWorld defaults to
                // true. The remaining flags default to false.
                var idempotent = entry["idempotent"] is { } i ? TryBool(i) : readOnly;
                var openWorld = entry["openWorld"] is { } o2 ? TryBool(o2) : true;
                var inputSchemaNode = entry["inputSchema"];
                var schema = ToElement(inputSchemaNode);
                // This only checks whether the schema declares a revitInstanceId property; the
                // value is never inspected.
                var hasRevitInstanceId = inputSchemaNode?["properties"]?["revitInstanceId"] is not null;
                var timeoutSeconds = TryDouble(entry["timeoutSeconds"]);
                var outputSchemaNode = entry["outputSchema"];
                JsonElement? outputSchema =
                    outputSchemaNode is null ? (JsonElement?)null : ToElement(outputSchemaNode);

                tools.Add(new RevitPassthroughTool(
                    name: name,
                    title: title,
                    description: description,
                    inputSchema: schema,
                    readOnly: readOnly,
                    destructive: destructive,
                    idempotent: idempotent,
                    openWorld: openWorld,
                    hasRevitInstanceId: hasRevitInstanceId,
                    timeoutSeconds: timeoutSeconds,
                    outputSchema: outputSchema));
            }
        }

        return tools;
    }

    // Manifest fields are optional; these helpers fall back instead of throwing on
    // absent or mistyped values.
    private static bool TryBool(JsonNode? n)
    {
        // A value that is not boolean, such as the string "true", falls back to false instead of
        // throwing.
        try { return n is not null ? n.GetValue<bool>() : false; } catch { return false; }
    }

    private static double? TryDouble(JsonNode? n)
    {
        // A timeout that is absent or not numeric gives null, which leaves the choice of timeout
        // to RevitPassthroughTool.
        try { return n is not null ? n.GetValue<double>() : null; } catch { return null; }
    }

    private static JsonElement ToElement(JsonNode? node)
    {
        // Parse with a permissive default: if Revit returned a missing schema (shouldn't
        // happen, but defend), fall back to an open object so the tool can still be
        // advertised rather than crashing the whole server.
        using var doc = JsonDocument.Parse(node?.ToJsonString() ?? "{\"type\":\"object\"}");
        // The clone is required because the document is disposed when the method returns, and the
        // element would otherwise be invalid.
        return doc.RootElement.Clone();
    }

    private static string CachePath(string product, string year)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DorleRa Software", "MCP");
        Directory.CreateDirectory(dir);
        // There is one cache per product and year, so all Revit processes for the same year share
        // the same fallback file.
        return Path.Combine(dir, $"manifest-{product}-{year}.json");
    }
}
