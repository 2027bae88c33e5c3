using System.Text.Json;
using DorleRa.MCPBridge;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

/// <summary>
/// Standalone MCP bridge for ElectroBIM. Spawned by the Revit add-in:
///   DorleRa.MCPBridge.exe --pipe &lt;pipeName&gt; --port &lt;port&gt;
///                              [--year &lt;year&gt;] [--revit-pid &lt;n&gt;]
///
/// Reads its tool manifest from Revit over the named pipe (Revit is the single source of
/// truth, so every server/year/version is always in sync), then serves that fixed set of
/// tools on a per-instance Kestrel port.
///
/// Multi-Revit design (the port IS the routing key):
///   one bridge process per (product, year, Revit process). Its tool set is frozen to the
///   single Revit instance that spawned it, taken from --revit-pid. The router picks a live
///   bridge by reading the discovery file and connecting to its port, so every tool call
///   lands on the intended Revit. If the pipe drops, the bridge stops.
///
/// Discovery file:  %LOCALAPPDATA%\DorleRa Software\MCP\Bridge-&lt;product&gt;-&lt;year&gt;-&lt;revit-pid&gt;.json
///   { product, revitYear, port, url, pipe, pid, revitPid, startedUtc }
/// </summary>
internal class Program
{
    /// <summary>
    /// Marker request sent over the pipe when a client request arrives after the bridge
    /// has been idle longer than the client idle window.
    /// </summary>
    internal const string ClientConnectedRequest = "$clientConnected";

    /// <summary>
    /// The process-wide Revit pipe, assigned in Main() once the pipe is connected and
    /// before the manifest is loaded.
    /// </summary>
    internal static RevitPipeClient? RevitPipe { get; set; }

    /// <summary>
    /// The single Revit process id this bridge is frozen to, taken from --revit-pid. The
    /// discovery file carries it, so the router can pick the intended Revit among several
    /// connected to the same ElectroBIM year. 0 until parsed.
    /// </summary>
    internal static int RevitPid { get; set; }

    static async Task<int> Main(string[] args)
    {
        // ----- args -----
        var pipeName = GetArg(args, "--pipe");
        // A missing port defaults to "0", which later selects a dynamic port chosen by the OS at
        // bind time.
        var portArg = GetArg(args, "--port") ?? "0";
        // A missing year defaults to "0"; it still becomes part of the server name, the cache file
        // name and the discovery file name.
        var year = GetArg(args, "--year") ?? "0";
        // --revit-pid freezes this bridge to the single Revit process that spawned it, so a
        // second Revit attaching to the SAME ElectroBIM year can never inherit this server.
        // 0 (absent) means an older add-in: the bridge behaves exactly as before.
        var revitPidArg = GetArg(args, "--revit-pid") ?? "0";

        // Exit code 2 marks bad arguments and 3 marks a pipe failure, so the spawner can tell the
        // two apart.
        if (string.IsNullOrWhiteSpace(pipeName))
        {
            Console.Error.WriteLine("ERROR: --pipe <name> is required.");
            return 2;
        }
        if (!int.TryParse(portArg, out var port) || port < 0 || port > 65535)
        {
            Console.Error.WriteLine($"ERROR: --port must be an integer 0..65535 (got '{portArg}').");
            return 2;
        }
        var dynamicPort = port == 0;
        // A pid of 0 is accepted and ends up in the discovery file name as "-0".
        if (!int.TryParse(revitPidArg, out var revitPid) || revitPid < 0)
        {
            Console.Error.WriteLine($"ERROR: --revit-pid must be a non-negative integer (got '{revitPidArg}').");
            return 2;
        }

        // ----- connect to the Revit named pipe BEFORE building the server -----
        // Frozen-set contract: the manifest is registered once for the whole life of the bridge.
        RevitPid = revitPid;
        var pipeClient = new RevitPipeClient(pipeName);
        try
        {
            // The token and the timeout argument both allow 15 seconds, so whichever fires first
            // ends the connect attempt.
            using var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await pipeClient.ConnectAsync(timeout: TimeSpan.FromSeconds(15), ct: connectCts.Token);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"ERROR: failed to connect to Revit pipe '{pipeName}': {ex.Message}");
            return 3;
        }
        // The static must be set before the manifest is loaded, since ManifestLoader reads
        // Program.RevitPipe and throws when it is null.
        RevitPipe = pipeClient;

        // ----- pipe-dead fail-fast -----
        bool pipeDeadDuringStartup = false;
        var pipeDeadLock = new object();
        Action? onPipeDead = null;
        // The handler can fire on a pipe thread at any moment. Before the host exists it only
        // records the drop; once onPipeDead is set, it stops the host. The lock stops a drop from
        // landing between the flag check and the assignment of onPipeDead.
        pipeClient.Disconnected += () =>
        {
            lock (pipeDeadLock)
            {
                pipeDeadDuringStartup = true;
                // Exceptions are swallowed so that a failing stop cannot break the pipe client's
                // own event dispatch.
                try { onPipeDead?.Invoke(); } catch { }
            }
        };

        // ----- build the frozen tool set from the Revit-side manifest -----
        // Loaded BEFORE the host is built, and retried while it comes back empty: if Revit is
        // still starting, the first read may return no tools.
        var tools = new List<McpServerTool>();
        // Up to 10 attempts, each with a 15 s budget and a 0.5 s pause between them, so startup
        // can take several minutes in the worst case. If every attempt comes back empty, the
        // server still starts with zero tools.
        for (int attempt = 1; attempt <= 10; attempt++)
        {
            using var manifestCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            tools = await ManifestLoader.LoadAsync("ElectroBIM", year, manifestCts.Token);
            if (tools.Count > 0) break;
            try { await Task.Delay(TimeSpan.FromMilliseconds(500)); } catch { }
        }

        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        // Binding only to loopback keeps the port reachable from this machine alone. Port 0 lets
        // Kestrel pick a free port, which is read back later for discovery.
        builder.WebHost.UseUrls(dynamicPort
            ? "http://127.0.0.1:0"
            : $"http://127.0.0.1:{port}");

        builder.Services
            .AddMcpServer(o =>
            {
                o.ServerInfo = new Implementation
                {
                    Name = $"DorleRa.ElectroBIM.{year}.Bridge",
                    Version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.0"
                };
            })
            .WithHttpTransport(o =>
            {
                // Stateless Streamable HTTP: per-request session, no SSE state on disconnect.
                o.Stateless = true;
            })
            .WithTools(tools);

        // The tool list is fixed once Build runs; the manifest is never read again for this
        // process.
        var app = builder.Build();

        // ----- client-liveness signal -----
        // Tracks the last MCP request from any client. Only on the IDLE->ACTIVE
        // transition (gap since lastClientRequestTicks exceeds ClientIdleWindow) does
        // this fire one $clientConnected marker over the existing pipe. CallAsync runs
        // on a background Task.Run so the client's own HTTP request is never blocked on
        // the pipe round-trip.
        long lastClientRequestTicks = 0;
        var clientIdleWindow = TimeSpan.FromMinutes(30);
        // This middleware runs for every HTTP request, including ones that are not MCP calls, and
        // always goes on to next() even when the liveness bookkeeping throws.
        app.Use(async (context, next) =>
        {
            try
            {
                var nowTicks = DateTime.UtcNow.Ticks;
                // Exchange both records the new time and returns the previous one atomically, so
                // when requests arrive together only one of them sees the stale timestamp. The
                // first request (previous value 0) always sends the marker.
                var previousTicks = Interlocked.Exchange(ref lastClientRequestTicks, nowTicks);
                if (previousTicks == 0 || nowTicks - previousTicks > clientIdleWindow.Ticks)
                {
                    // The marker is sent fire-and-forget with its own 10 s timeout. If it fails,
                    // the request still proceeds and lastClientRequestTicks has already been
                    // updated, so nothing retries until the next idle gap.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            using var signalCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                            await pipeClient.CallAsync(ClientConnectedRequest, null, signalCts.Token);
                        }
                        catch { }
                    });
                }
            }
            catch { }

            await next();
        });

        // The MCP endpoint is mapped at the root, which matches the "/" Url written to the
        // discovery file.
        app.MapMcp("");

        // ----- discovery publishing -----
        //
        // The discovery file IS the identity: its port and pipe fields let the router
        // connect to this bridge directly.
        //
        // Publishing is deferred to the app.Lifetime.ApplicationStarted callback below, since
        // with port 0 (dynamic) Kestrel resolves the bound address only at startup. Until then
        // discoveryPort stays 0 and publishing is a no-op. A safety timer retries in case
        // Kestrel's address feature is not yet available, and re-publishes a missing file.
        string? discoveryPath = null;
        int discoveryPort = 0;
        bool stopping = false; // set by ApplicationStopping handler; guards the timer
        var discoveryLock = new object();

        void PublishDiscovery()
        {
            lock (discoveryLock)
            {
                // A port of 0 means it is not yet resolved. Publishing a port of 0 would point
                // routers at nothing.
                if (stopping || discoveryPort == 0) return;
                // If the file has been deleted from outside, this check lets the timer write it
                // again.
                if (discoveryPath is not null && File.Exists(discoveryPath)) return; // already published; avoid churn
                discoveryPath = WriteDiscoveryFile("ElectroBIM", year, discoveryPort, pipeName, revitPid);
            }
        }

        app.Lifetime.ApplicationStarted.Register(() =>
        {
            try
            {
                // With a fixed port there is no need to read it back. A dynamic port that cannot
                // be resolved throws, and that stops the app instead of leaving a bridge no router
                // can discover.
                var port_ = dynamicPort ? GetBoundPort(app) : port;
                lock (discoveryLock) { discoveryPort = port_; }
                PublishDiscovery();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"ERROR: could not publish discovery file: {ex.Message}");
                app.Lifetime.StopApplication();
            }
        });

        // Safety-net timer: if the port is still unresolved, keep trying to read it from Kestrel's
        // address feature, and publish the discovery file if it is not there. Lock guards
        // discoveryPort/discoveryPath; the discovery-file write is cheap and idempotent
        // (File.Move overwrite).
        _ = Task.Run(async () =>
        {
            // This loop runs every 10 s until stopping is set. Once the file exists, each pass
            // costs only a File.Exists check.
            while (true)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
                }
                catch { break; }

                lock (discoveryLock) { if (stopping) break; }

                try
                {
                    bool portUnknown;
                    lock (discoveryLock) { portUnknown = discoveryPort == 0; }
                    // A fixed port is set in ApplicationStarted before any publish, so only a
                    // dynamic port needs this polling.
                    if (portUnknown && dynamicPort)
                    {
                        var boundPort = TryGetBoundPort(app);
                        if (boundPort > 0)
                        {
                            lock (discoveryLock)
                            {
                                // The re-check under the lock keeps a port already set by
                                // ApplicationStarted.
                                if (discoveryPort == 0) discoveryPort = boundPort;
                            }
                        }
                    }
                    PublishDiscovery();
                }
                catch { /* best-effort */ }
            }
        });

        app.Lifetime.ApplicationStopping.Register(() =>
        {
            // Revoke our discovery entry on a graceful stop so the router skips us. Best-effort.
            // Set stopping = true BEFORE File.Delete inside the same lock so the background
            // timer does not re-write the file afterwards.
            lock (discoveryLock)
            {
                stopping = true;
                try { if (discoveryPath is not null && File.Exists(discoveryPath)) File.Delete(discoveryPath); }
                catch { }
            }
        });

        // ----- fail fast if the pipe dies while starting -----
        // From here on a pipe drop stops the application; if the pipe already dropped
        // during startup, exit now instead of running.
        bool pipeDeadNow;
        // Setting onPipeDead and reading the startup flag in the same lock means a drop is either
        // seen here or handled by the handler, never missed by both.
        lock (pipeDeadLock)
        {
            onPipeDead = () => { try { app.Lifetime.StopApplication(); } catch { } };
            pipeDeadNow = pipeDeadDuringStartup;
        }
        if (pipeDeadNow)
        {
            Console.Error.WriteLine("ERROR: the Revit pipe died during startup; exiting rather than lingering as an orphan bridge.");
            return 3;
        }

        // When the pipe drops, StopApplication makes RunAsync return, which ends the process with
        // 0.
        await app.RunAsync();
        // Not reached if RunAsync throws; the process is terminating in that case anyway.
        await pipeClient.DisposeAsync();
        return 0;
    }

    internal static string? GetArg(string[] argv, string name)
    {
        // The bound stops at Length - 1, so a flag given as the last argument with no value counts
        // as absent. Only the first match is used.
        for (int i = 0; i < argv.Length - 1; i++)
            if (string.Equals(argv[i], name, StringComparison.Ordinal))
                return argv[i + 1];
        return null;
    }

    /// <summary>
    /// Reads the actually-bound port from Kestrel's server-address feature. Called once
    /// after the host has started, so the first bound address is already available. Throws
    /// if the server reports no address — a spawned server always binds something, so this
    /// indicates a startup failure we want to surface rather than publish a dead port.
    /// </summary>
    internal static int GetBoundPort(WebApplication app)
    {
        var port = TryGetBoundPort(app);
        if (port > 0)
        {
            return port;
        }

        throw new InvalidOperationException("Kestrel bound no address; cannot determine the port.");
    }

    internal static int TryGetBoundPort(WebApplication app)
    {
        try
        {
            var server = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>();
            var addressFeature = server.Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>();
            var addresses = addressFeature?.Addresses;
            // The first absolute address with a nonzero port wins. A wildcard or unparsable entry
            // is skipped.
            foreach (var addr in addresses ?? Array.Empty<string>())
            {
                if (Uri.TryCreate(addr, UriKind.Absolute, out var uri) && uri.Port > 0)
                {
                    return uri.Port;
                }
            }
        }
        catch
        {
            // best-effort: feature lookup failure is handled by the caller
        }

        return 0;
    }

    /// <summary>
    /// Write the discovery file the router scans to find a live bridge.
    /// Schema is intentionally small and stable; readers ignore unknown fields. Returns
    /// the path the file was written to so the cleanup callback can remove it.
    /// </summary>
    internal static string WriteDiscoveryFile(string product, string year, int port, string pipeName, int revitPid)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DorleRa Software", "MCP");
        Directory.CreateDirectory(dir);

        var pid = Environment.ProcessId;
        // The file name has no bridge pid in it, so a second bridge for the same product, year and
        // Revit pid overwrites this entry.
        var path = Path.Combine(dir, $"Bridge-{product}-{year}-{revitPid}.json");
        var entry = new
        {
            Product = product,
            RevitYear = year,
            Port = port,
            Url = $"http://127.0.0.1:{port}/",
            Pipe = pipeName,
            Pid = pid,
            RevitPid = revitPid,
            StartedUtc = DateTime.UtcNow.ToString("o")
        };
        var json = JsonSerializer.Serialize(entry, new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase });

        // Write-then-rename: readers see either the previous file or the fully-formed new one,
        // never a partial.
        var tmp = path + "." + pid + ".tmp";
        File.WriteAllText(tmp, json);
        // An overwriting move replaces the target in one step, which is what makes repeated
        // publishing idempotent.
        File.Move(tmp, path, overwrite: true);
        return path;
    }
}
