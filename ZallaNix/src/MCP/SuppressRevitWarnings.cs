/*
 * Hooks Application.FailuresProcessing for the instance's lifetime and records a description of
 * each failure. Non-warning failures whose text matches ResolveErrorsWhere, and which have
 * resolutions, are resolved and prefixed "Resolved: ". Warnings are recorded and, by default,
 * deleted. Remaining errors are recorded with "Error: ". If anything was resolved, processing is
 * told to proceed with the commit. AttachWarnings merges the recorded texts into a JSON result.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    internal sealed class SuppressRevitWarnings : IDisposable
    {
        private readonly Application _app;

        private readonly List<string> _messages = new List<string>();
        private const int MaxMessages = 20;
        private readonly bool _deleteWarnings;

        public IReadOnlyList<string> InterceptedMessages => _messages;

        public JArray WarningsOrNull() => _messages.Count > 0 ? new JArray(_messages.ToArray()) : null;

        public void AttachWarnings(JObject result)
        {
            // With nothing recorded, the result gets no "warnings" key at all.
            if (result == null || _messages.Count == 0) return;
            var arr = result["warnings"] as JArray ?? new JArray();
            foreach (var m in _messages)
                if (!System.Linq.Enumerable.Any(arr, t => string.Equals((string)t, m, StringComparison.Ordinal)))
                    arr.Add(m);
            result["warnings"] = arr;
        }

        /// <summary>
        /// Receives a failure's description text; when null, no errors are resolved automatically.
        /// </summary>
        public Func<string, bool> ResolveErrorsWhere { get; set; }

        public SuppressRevitWarnings(Application app, bool deleteWarnings = true)
        {
            _app = app;
            _deleteWarnings = deleteWarnings;
            if (_app != null)
                _app.FailuresProcessing += OnFailuresProcessing;
        }

        public void Dispose()
        {
            if (_app != null)
                _app.FailuresProcessing -= OnFailuresProcessing;
        }

        private void OnFailuresProcessing(object sender, Autodesk.Revit.DB.Events.FailuresProcessingEventArgs e)
        {
            FailuresAccessor faa = e.GetFailuresAccessor();
            IList<FailureMessageAccessor> failures = faa.GetFailureMessages();
            bool resolved = false;
            foreach (FailureMessageAccessor f in failures)
            {
                if (f.GetSeverity() != FailureSeverity.Warning && ResolveErrorsWhere != null)
                {
                    string txt = null;
                    try { txt = f.GetDescriptionText(); } catch { }
                    bool match = false;
                    // An exception from the predicate counts as no match.
                    try { match = txt != null && ResolveErrorsWhere(txt) && f.HasResolutions(); }
                    catch { match = false; }
                    if (match)
                    {
                        Capture(f, "Resolved: ");
                        // If resolving throws, the failure falls through and is also recorded with
                        // "Error: ", so both texts appear.
                        try { faa.ResolveFailure(f); resolved = true; continue; }
                        catch { }
                    }
                }

                // Warnings never enter the resolve branch; the predicate applies to errors only.
                if (f.GetSeverity() == FailureSeverity.Warning)
                {
                    Capture(f);
                    if (_deleteWarnings)
                        faa.DeleteWarning(f);
                    continue;
                }
                Capture(f, "Error: ");
            }
            // Without a resolution the processing result is left at Revit's default.
            if (resolved)
                e.SetProcessingResult(FailureProcessingResult.ProceedWithCommit);
        }

        private void Capture(FailureMessageAccessor failure, string prefix = "")
        {
            string text = null;
            try { text = failure.GetDescriptionText(); } catch { }
            // Blank descriptions are not recorded.
            if (string.IsNullOrWhiteSpace(text)) return;
            text = prefix + text;
            try
            {
                var ids = failure.GetFailingElementIds();
                // At most 10 ids are listed; for example, 12 failing elements give the first 10
                // followed by ", …".
                if (ids != null && ids.Count > 0)
                    text += " (elements " + string.Join(", ", System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Take(ids, 10), i => i.GetIdValue())) +
                        (ids.Count > 10 ? ", …" : "") + ")";
            }
            catch { }
            // The cap and duplicate check apply to the prefixed text, so "Resolved: X" and "Error:
            // X" count as separate entries.
            if (_messages.Count < MaxMessages && !_messages.Contains(text))
                _messages.Add(text);
        }
    }
}
