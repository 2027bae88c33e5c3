/*
 * While an instance is alive, answers every Revit dialog with a fixed result and records what was
 * shown. Each dialog raises a counter, updates the last dialog id and adds a message (the
 * task-dialog text, else the id). At most 20 distinct messages are kept. AttachWarnings merges
 * these into a result's "warnings" array without duplicates and adds the count and last id.
 * Dispose unsubscribes the handler.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    internal sealed class SuppressRevitDialogs : IDisposable
    {
        private readonly UIApplication _uiapp;
        private readonly int _overrideResult;
        private const int MaxMessages = 20;
        private readonly List<string> _messages = new List<string>();

        public int InterceptedCount { get; private set; }

        public string LastDialogId { get; private set; }

        public IReadOnlyList<string> InterceptedMessages => _messages;

        public JArray WarningsOrNull() => _messages.Count > 0 ? new JArray(_messages.ToArray()) : null;

        public void AttachWarnings(JObject result)
        {
            if (result == null) return;
            if (_messages.Count > 0)
            {
                // An existing "warnings" array is extended; a missing or non-array value is
                // replaced with a new array.
                var arr = result["warnings"] as JArray ?? new JArray();
                foreach (var m in _messages)
                    if (!System.Linq.Enumerable.Any(arr, t => string.Equals((string)t, m, StringComparison.Ordinal)))
                        arr.Add(m);
                result["warnings"] = arr;
            }
            // The count includes dialogs whose message was dropped by the cap or as a duplicate;
            // for example, 25 dialogs give a count of 25 with at most 20 messages.
            if (InterceptedCount > 0)
            {
                result["suppressedDialogCount"] = InterceptedCount;
                if (!string.IsNullOrEmpty(LastDialogId))
                    result["lastDialogId"] = LastDialogId;
            }
        }

        public SuppressRevitDialogs(UIApplication uiapp, int overrideResult = (int)System.Windows.Forms.DialogResult.OK)
        {
            _uiapp = uiapp;
            _overrideResult = overrideResult;
            if (_uiapp != null)
                _uiapp.DialogBoxShowing += OnDialogBoxShowing;
        }

        public void Dispose()
        {
            if (_uiapp != null)
                _uiapp.DialogBoxShowing -= OnDialogBoxShowing;
        }

        private void OnDialogBoxShowing(object sender, DialogBoxShowingEventArgs e)
        {
            // Counted first, so a dialog is counted even if reading its details fails.
            InterceptedCount++;
            string id = null;
            string msg = null;
            try { id = e.DialogId; } catch { }
            try
            {
                if (e is TaskDialogShowingEventArgs td)
                    msg = td.Message;
            }
            catch { }

            // Overwritten on every dialog, including with null when the id could not be read.
            LastDialogId = id;
            var message = !string.IsNullOrWhiteSpace(msg) ? msg
                : !string.IsNullOrWhiteSpace(id) ? id
                : "(dialog)";
            // Entries are matched by ordinal string equality and capped at 20.
            if (_messages.Count < MaxMessages && !_messages.Contains(message))
                _messages.Add(message);

            // A failed override is ignored.
            try { e.OverrideResult(_overrideResult); }
            catch { }
        }
    }
}
