using System;
using ZallaNix.MCP.Tools;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    /// <summary>
    /// Tracks the (at most one) asynchronous tool job. It is NOT
    /// Revit-dispatch serialized: the Complete call arrives on the Revit
    /// main thread while Status runs on an MCP worker thread, so completion
    /// is captured here and polled via the `async_status` tool.
    /// </summary>
    internal static class AsyncJob
    {
        /// <summary>
        /// One lock guards every field below; reads and writes of job state happen only under it,
        /// because Complete and Status run on different threads.
        /// </summary>
        private static readonly object _lock = new object();

        private static bool _running;
        private static DateTime _startUtc;
        private static string _operation;
        private static string _op;
        private static JObject _startInfo;
        private static JObject _lastResult;
        /// <summary>
        /// Null when the validating document could not be read, and the analytics and marker
        /// properties are then left out rather than sent as false.
        /// </summary>
        private static bool? _isWorkshared;
        // Set by a force-reset issued while a job is still running, so that the
        // job's later completion is reported as having arrived after a reset.
        private static bool _resetWhileRunning;
        // Raised by each Start and handed back to its Complete, so a late completion of a job
        // that a newer Start has replaced is told apart from the newer job's own.
        private static long _job;

        // ---- Abandonment reporting (cross-process, via HKCU) ----
        //
        // Each process with a running job keeps a marker in the registry. A
        // later server start reads the markers of processes that have gone
        // away and reports their jobs as abandoned.
        //
        // Every abandonment, whatever its cause, shares one result value and
        // is separated by `reason`.

        /// <summary>HKCU\Software\DorleRa Software\{product}\McpAsyncJobs/{os pid} = marker JSON</summary>
        private static string MarkerKeyPath =>
            @"Software\DorleRa Software\" + McpServerHost.Product + @"\McpAsyncJobs";

        // The registry value name is the writing process's pid.
        private static string MarkerName => System.Diagnostics.Process.GetCurrentProcess().Id.ToString();

        /// <summary>Age after which a marker whose process liveness cannot be
        /// determined is treated as abandoned.</summary>
        private static readonly TimeSpan MarkerStaleAfter = TimeSpan.FromDays(7);

        /// <summary>
        /// Called with the lock held. Registry failures are swallowed, so losing a marker only
        /// loses an abandonment report and never fails the job.
        /// </summary>
        private static void WriteMarker(DateTime lastSeenUtc)
        {
            try
            {
                var info = new JObject
                {
                    ["operation"]       = _operation,
                    ["startUtcTicks"]   = _startUtc.Ticks,
                    ["lastSeenUtcTicks"] = lastSeenUtc.Ticks
                };
                // Optional fields are left out of the marker JSON, so a reader gets null for them
                // rather than a default value.
                if (_isWorkshared.HasValue) info["isWorkshared"] = _isWorkshared.Value;
                if (_op != null) info["op"] = _op;

                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(MarkerKeyPath))
                    key?.SetValue(MarkerName, info.ToString(Newtonsoft.Json.Formatting.None));
            }
            catch { }
        }

        private static void DeleteMarker()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(MarkerKeyPath, writable: true))
                    key?.DeleteValue(MarkerName, throwOnMissingValue: false);
            }
            catch { }
        }

        /// <summary>
        /// Counts the async jobs named by other processes' markers as
        /// abandoned. Called once at server start. A marker whose process is
        /// still a running Revit is left alone; only a process that has gone
        /// away, or one whose liveness cannot be determined and whose marker
        /// has not been refreshed for longer than a job can run, is reported.
        /// </summary>
        public static void ReportAbandonedFromPreviousSessions()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(MarkerKeyPath, writable: true))
                {
                    if (key == null) return;

                    int mine = System.Diagnostics.Process.GetCurrentProcess().Id;
                    foreach (var name in key.GetValueNames())
                    {
                        // Keyed by the writing process's pid.
                        if (!int.TryParse(name, out int pid) || pid == mine) continue;

                        JObject info = null;
                        // A missing, non-string or corrupt value parses to nothing; the marker is
                        // still deleted below, but no event is sent for it.
                        try { info = JObject.Parse(key.GetValue(name) as string ?? "{}"); }
                        catch { }
                        long start = info?.Value<long?>("startUtcTicks") ?? 0;
                        // An old marker with no last-seen time falls back to its start, giving a
                        // zero duration rather than one up to now.
                        long lastSeen = info?.Value<long?>("lastSeenUtcTicks") ?? start;

                        // Liveness first, independent of how long ago anything
                        // happened. The age window below is only the fallback
                        // when liveness cannot be determined at all.
                        bool? alive = IsProcessAlive(pid);
                        // Liveness is checked before the 7-day age on purpose. A Revit session
                        // that has been open for weeks but is not being polled still keeps its
                        // marker.
                        if (alive == true) continue; // its job is still running — not ours to count
                        // Liveness is unknown here, so the marker is only counted once it has gone
                        // 7 days without a refresh. Example: a marker last seen 3 days ago is
                        // kept, and one last seen 8 days ago is reported.
                        if (alive == null && DateTime.UtcNow.Ticks - lastSeen < MarkerStaleAfter.Ticks) continue;

                        // The duration is to the marker's last refresh: the gap
                        // between then and now was never time the job spent running.
                        if (info != null)
                            TrackAbandoned(
                                info.Value<string>("operation"),
                                info.Value<string>("op"),
                                durationMs: (long)TimeSpan.FromTicks(lastSeen - start).TotalMilliseconds,
                                isWorkshared: info.Value<bool?>("isWorkshared"),
                                reason: "revit_ended");

                        // The marker is deleted whether or not it was reported, so each abandoned
                        // job is counted at most once across server starts.
                        try { key.DeleteValue(name, throwOnMissingValue: false); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Whether <paramref name="pid"/> is a running Revit process. True =
        /// alive, false = no such process or another program, null =
        /// undetermined.
        /// </summary>
        private static bool? IsProcessAlive(int pid)
        {
            try
            {
                // A reused pid that now belongs to another program is treated as gone, because
                // only a process named Revit counts as alive.
                using (var process = System.Diagnostics.Process.GetProcessById(pid))
                    return !process.HasExited
                           && string.Equals(process.ProcessName, "Revit", StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException when no process has that id. That is a
                // definite answer, unlike the access errors caught below.
                return false;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reports an abandoned job to analytics.
        /// </summary>
        private static void TrackAbandoned(string operation, string op,
                                           long durationMs,
                                           bool? isWorkshared,
                                           string reason)
        {
            try
            {
                var p = McpServerHost.NewAnalyticsProps();
                p["result"] = "abandoned";
                p["reason"] = reason;
                // Clamped at zero: a marker's wall clock may be another
                // process's, and a clock that steps backwards must not count
                // as negative time.
                p["duration_ms"] = Math.Max(0L, durationMs);
                if (isWorkshared.HasValue) p["is_workshared"] = isWorkshared.Value;
                if (!string.IsNullOrEmpty(op)) p["op"] = op;

                // A null operation is still reported, under a placeholder name, so the event is
                // not lost.
                DMAnalytics.TrackAsyncJob(operation ?? "(unknown)", p);
            }
            catch { }
        }

        /// <summary>Called on Revit shutdown: the job cannot outlive Revit.</summary>
        public static void OnShutdown()
        {
            string operation; string op; DateTime startUtc; bool? isWorkshared;
            lock (_lock)
            {
                // When no job is running there is nothing to report, so a second shutdown call is
                // a no-op.
                if (!_running) return;

                _running = false;
                operation = _operation;
                op = _op;
                startUtc = _startUtc;
                isWorkshared = _isWorkshared;
                // The marker is removed here because this session reports the job itself;
                // otherwise the next server start would count it a second time as revit_ended.
                DeleteMarker();
            }

            // Analytics is sent outside the lock, from values copied under it, so a slow network
            // call never holds up Status or Complete.
            TrackAbandoned(operation, op,
                           (long)(DateTime.UtcNow - startUtc).TotalMilliseconds,
                           isWorkshared, AbandonReason.RevitClosed);
        }

        public static bool IsRunning
        {
            get { lock (_lock) return _running; }
        }

        /// <summary>Operation name of the current run. "" when idle.</summary>
        public static string PolledOperation
        {
            get { lock (_lock) return _operation ?? ""; }
        }

        /// <summary>
        /// The values of the analytics event's `reason` property.
        /// </summary>
        public static class AbandonReason
        {
            public const string Reset = "reset";
            public const string RevitClosed = "revit_closed";
            public const string RevitEnded = "revit_ended";
            public const string AfterReset = "after_reset";
        }

        /// <summary>
        /// Force-resets the job state, for when Revit never delivers a
        /// completion and every later start would otherwise be refused.
        /// No-op when idle.
        /// </summary>
        public static void ForceReset()
        {
            string operation; string op; DateTime startUtc; bool? isWorkshared;
            lock (_lock)
            {
                if (!_running) return;

                _running = false;
                // The job's real completion can still arrive later. This flag makes Complete tag
                // it after_reset, so it is not counted as a normal finish.
                _resetWhileRunning = true;
                operation = _operation;
                op = _op;
                startUtc = _startUtc;
                isWorkshared = _isWorkshared;
                DeleteMarker();
            }

            TrackAbandoned(operation, op,
                           (long)(DateTime.UtcNow - startUtc).TotalMilliseconds,
                           isWorkshared, AbandonReason.Reset);
        }

        /// <summary>
        /// The status body. Safe to call from any thread.
        /// </summary>
        public static JObject Status()
        {
            lock (_lock)
            {
                var o = new JObject { ["state"] = _running ? "running" : "idle" };
                if (_running)
                {
                    // Keep the marker's last-seen time current while someone
                    // is polling a running job.
                    WriteMarker(DateTime.UtcNow);
                    o["operation"] = _operation;
                    if (_op != null) o["op"] = _op;
                    if (_startInfo != null)
                        foreach (var prop in _startInfo.Properties())
                            o[prop.Name] = prop.Value.DeepClone();
                    o["elapsedSeconds"] = (int)(DateTime.UtcNow - _startUtc).TotalSeconds;
                }
                else if (_lastResult != null)
                {
                    // The last result is only reported while idle. A new Start clears it.
                    o["lastResult"] = _lastResult.DeepClone();
                }
                return o;
            }
        }


        /// <summary>Starts a job and returns its number, which its Complete call passes back.</summary>
        public static long Start(string operation, JObject startInfo = null, bool? isWorkshared = null, string op = null)
        {
            lock (_lock)
            {
                // Start does not check _running, so an earlier job's state is overwritten. Its
                // _resetWhileRunning is cleared as well; its late completion carries the earlier
                // job's number and so leaves this job alone.
                _running = true;
                _startUtc = DateTime.UtcNow;
                _operation = operation;
                _op = op;
                // The start info is cloned so the caller's object can change later without
                // altering what Status reports.
                _startInfo = startInfo != null ? (JObject)startInfo.DeepClone() : null;
                _lastResult = null;
                _isWorkshared = isWorkshared;
                _resetWhileRunning = false;

                // Record our start, so a later server start can detect an
                // abandoned job.
                WriteMarker(_startUtc);
                return ++_job;
            }
        }

        public static void Complete(JObject result, long job)
        {
            // Folded in here rather than at the call sites so no caller can
            // ship without it.
            McpUnits.AttachReport(result);

            string operation; string op; DateTime startUtc; bool? isWorkshared;
            bool afterReset;
            lock (_lock)
            {
                // A job replaced by a newer Start (after a force-reset, which already reported it
                // as abandoned) changes nothing of the newer job's state, marker or result.
                if (job != _job) return;
                // A late completion after a force-reset still updates
                // _lastResult — the result really did arrive.
                _running = false;
                // Complete also runs after a reset or shutdown has already cleared _running, so it
                // must not return early on an idle state the way OnShutdown and ForceReset do.
                _lastResult = result;
                operation = _operation;
                op = _op;
                startUtc = _startUtc;
                isWorkshared = _isWorkshared;
                afterReset = _resetWhileRunning;
                _resetWhileRunning = false;

                DeleteMarker();
            }

            TrackCompletion(operation, op, startUtc, result, isWorkshared, afterReset);
        }

        /// <summary>
        /// Reports the job that just finished to analytics. Runs after the
        /// lock is released.
        /// </summary>
        private static void TrackCompletion(string operation, string op, DateTime startUtc,
                                            JObject result, bool? isWorkshared, bool afterReset)
        {
            try
            {
                // Judged by shape: an `error` field, or `success` explicitly false.
                bool failed = result == null || result["error"] != null
                              || (result["success"] is JValue v && v.Type == JTokenType.Boolean && !v.Value<bool>());

                var p = McpServerHost.NewAnalyticsProps();
                p["result"] = failed ? "error" : "ok";
                p["duration_ms"] = (long)(DateTime.UtcNow - startUtc).TotalMilliseconds;
                // error_type is the result's kind when one is present, such as the one FailFrom
                // copies from an McpException; otherwise it is JobFailed.
                if (failed) p["error_type"] = result?["kind"]?.ToString() ?? "JobFailed";
                if (isWorkshared.HasValue) p["is_workshared"] = isWorkshared.Value;
                // A job that still came back after a force-reset.
                if (afterReset) p["reason"] = AbandonReason.AfterReset;
                if (!string.IsNullOrEmpty(op)) p["op"] = op;

                // op identifies the named published operation; no inputs,
                // results or Revit IDs.
                DMAnalytics.TrackAsyncJob(operation ?? "(unknown)", p);
            }
            catch { }
        }
    }
}
