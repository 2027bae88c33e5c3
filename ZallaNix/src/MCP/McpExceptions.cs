using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP.Tools;

namespace ZallaNix.MCP
{
    // A protocol-level failure, reported to the caller as a JSON-RPC error object with the matching Code.
    internal sealed class McpException : Exception
    {
        public const int InvalidParams = McpErrorCodes.InvalidParams;

        public McpException(int code, string message, JToken data = null)
            : base(message)
        {
            Code = code;
            ErrorData = data;
        }

        // The JSON-RPC error code, e.g. -32602 (Invalid params).
        public int Code { get; }

        // Structured `error.data`, when the failure has one worth returning.
        public JToken ErrorData { get; }
    }

    // Records documents that were synchronized with central or reloaded latest, so the next tool response
    // can tell the caller that values it read earlier may have changed. Subscribed once and kept for the
    // process lifetime.
    internal static class McpSyncWatcher
    {
        private static readonly object _lock = new object();
        private static readonly Dictionary<string, (DateTime At, string How)> _pending =
            new Dictionary<string, (DateTime, string)>(StringComparer.OrdinalIgnoreCase);
        private static Autodesk.Revit.ApplicationServices.Application _app;
        private static bool _subscribed;

        public static void EnsureSubscribed(UIApplication uiapp)
        {
            // Unsynchronized check; concurrent first calls could both pass it, so this relies on
            // being called from a single thread.
            if (_subscribed) return;
            try
            {
                var app = uiapp?.Application;
                if (app == null) return;
                _app = app;
                // The flag is set before the handlers are attached, so if either subscription
                // throws, the swallowed exception leaves the watcher marked subscribed and it is
                // never retried.
                _subscribed = true;   // before the subscriptions so a second caller never doubles them
                app.DocumentSynchronizedWithCentral += OnSynchronized;
                app.DocumentReloadedLatest += OnReloadedLatest;
            }
            catch { }
        }

        /// <summary>
        /// Safe to call when never subscribed; the state is reset either way so EnsureSubscribed
        /// can attach again.
        /// </summary>
        public static void Unsubscribe()
        {
            if (_subscribed && _app != null)
            {
                try { _app.DocumentSynchronizedWithCentral -= OnSynchronized; } catch { /* app disposed */ }
                try { _app.DocumentReloadedLatest -= OnReloadedLatest; } catch { /* app disposed */ }
            }
            _subscribed = false;
            _app = null;
        }

        private static void OnSynchronized(object sender, DocumentSynchronizedWithCentralEventArgs e)
        {
            try { Record(e.Status, e.Document, "sync"); } catch { }
        }

        private static void OnReloadedLatest(object sender, DocumentReloadedLatestEventArgs e)
        {
            try { Record(e.Status, e.Document, "reloadLatest"); } catch { }
        }

        private static void Record(RevitAPIEventStatus status, Document doc, string how)
        {
            // Only successful events are recorded; a failed or cancelled sync leaves earlier reads
            // valid.
            if (status != RevitAPIEventStatus.Succeeded) return;      // failed/cancelled brought nothing in
            string title = doc?.Title;
            // A document with no title cannot be named in the notice, so it is skipped.
            if (string.IsNullOrEmpty(title)) return;
            lock (_lock)
            {
                // Keyed by document title with a case-insensitive comparer, so two files differing
                // only in letter case share one entry. DateTime.Now is local time, matching the
                // local clock shown in the notice.
                _pending[title] = (DateTime.Now, how);                 // most recent event per file wins
            }
        }

        // Moves the pending list onto the response and clears it, so each event is reported once.
        public static void AttachPendingNotice(JObject result)
        {
            if (result == null) return;
            List<KeyValuePair<string, (DateTime At, string How)>> docs;
            lock (_lock)
            {
                // Copy and clear under the lock, then build JSON outside it, so the event handlers
                // never wait on formatting.
                if (_pending.Count == 0) return;
                docs = new List<KeyValuePair<string, (DateTime, string)>>(_pending);
                _pending.Clear();
            }
            var arr = new JArray();
            var bits = new List<string>();
            foreach (var d in docs)
            {
                arr.Add(new JObject
                {
                    ["document"] = d.Key, ["how"] = d.Value.How,
                    ["syncedAt"] = d.Value.At.ToString("yyyy-MM-dd HH:mm:ss")
                });
                // Anything not "sync" is worded as "reloaded latest"; a new event kind would need
                // its own wording here.
                bits.Add("'" + d.Key + "' (" + (d.Value.How == "sync" ? "synchronized" : "reloaded latest")
                    + " at " + d.Value.At.ToString("HH:mm") + ")");
            }
            result["modelSynced"] = arr;
            result["modelSyncedNote"] = "Synchronized with central or reloaded since your last call: "
                + string.Join(", ", bits) + ". Both bring in other people's changes, so circuit numbers, "
                + "slots and loads read before it may have moved. Re-read anything you are about to change "
                + "from an earlier plan before writing.";
        }
    }
}
