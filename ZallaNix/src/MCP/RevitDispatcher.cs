/*
 * Runs delegates on Revit's API context by queueing request objects on a handler and raising an
 * ExternalEvent. RunAsync returns a task completed from the Revit side through a
 * TaskCompletionSource. RunDetached has no task and reports failure only through an optional
 * callback. Each request captures the caller's read-only flag and unit state when it is created
 * and replays them when it executes. Without Initialize, requests go to a singleton handler
 * instead.
 */
using ZallaNix.Utilities;
using ZallaNix.MCP.Tools;
using System;
using System.Threading.Tasks;
using System.Threading;

namespace ZallaNix.MCP
{
    internal static class RevitDispatcher
    {
        /// <summary>
        /// AsyncLocal keeps the read-only flag with the calling async flow, so concurrent calls do
        /// not see each other's setting.
        /// </summary>
        private static readonly AsyncLocal<bool> _readOnlyCall = new AsyncLocal<bool>();
        private static DMRequestHandler _handler;
        private static Autodesk.Revit.UI.ExternalEvent _event;

        public static void Initialize()
        {
            // Repeated calls keep the first handler and event.
            if (_event != null) return;
            _handler = new DMRequestHandler();
            _event = Autodesk.Revit.UI.ExternalEvent.Create(_handler);
        }

        private static void Dispatch(IDMRequest request)
        {
            if (_event != null)
            {
                // The request is stored before Raise so the handler finds it when the event fires.
                _handler.Request.Make(request);
                var raised = _event.Raise();
                // Denied or TimedOut fails the request at once; any other result leaves completion
                // to the handler.
                if (raised == Autodesk.Revit.UI.ExternalEventRequest.Denied ||
                    raised == Autodesk.Revit.UI.ExternalEventRequest.TimedOut)
                    (request as IFailableRequest)?.Fail(new System.InvalidOperationException(
                        "Revit refused to schedule the MCP ExternalEvent (Raise returned " + raised +
                        "); the request was not run."));
            }
            else
            {
                // On this path the raise result is not checked, so a request is never failed here.
                DMExternalEventHandlerSingleton.Instance().Make(request);
            }
        }

        /// <summary>
        /// The flag is read when a request is built, so it must be set before RunAsync is called.
        /// </summary>
        public static void MarkReadOnlyCall(bool readOnly) => _readOnlyCall.Value = readOnly;

        public static Task<T> RunAsync<T>(Func<Autodesk.Revit.UI.UIApplication, T> work)
        {
            // Continuations are kept off the Revit thread that calls TrySetResult, so awaiting
            // code does not run inline inside the event.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var request = new TcsRequest<T>(work, tcs, _readOnlyCall.Value);
            Dispatch(request);
            return tcs.Task;
        }

        /// <summary>
        /// The JObject result is returned as a JToken through delegate covariance.
        /// </summary>
        public static Task<Newtonsoft.Json.Linq.JToken> RunAsync(Func<Autodesk.Revit.UI.UIApplication, Newtonsoft.Json.Linq.JObject> work) => RunAsync<Newtonsoft.Json.Linq.JToken>(work);

        public static Task RunAsync(Action<Autodesk.Revit.UI.UIApplication> work)
        {
            // Wraps the action as a function returning true, so it shares the typed path and the
            // task completes once the action returns.
            return RunAsync(uiapp => { work(uiapp); return true; });
        }


        // ─────────────────────────────────────────────────────────────────────
        //  Lifecycle-safe detached work.
        // ─────────────────────────────────────────────────────────────────────
        public static void RunDetached(Action<Autodesk.Revit.UI.UIApplication> work,
            Action<Exception> onNeverRan = null)
        {
            // Unlike RunAsync, nothing observes the outcome except onNeverRan.
            Dispatch(new DetachedRequest(work, onNeverRan));
        }

        private interface IFailableRequest { void Fail(Exception ex); }

        private sealed class DetachedRequest : IDMRequest, IFailableRequest
        {
            private readonly Action<Autodesk.Revit.UI.UIApplication> _work;
            private readonly Action<Exception> _onNeverRan;
            /// <summary>
            /// Captured on the calling thread when the request is constructed, then handed to
            /// McpUnits.Begin on the Revit thread.
            /// </summary>
            private readonly McpUnits.CallState _call = McpUnits.CaptureCall();

            public DetachedRequest(Action<Autodesk.Revit.UI.UIApplication> work, Action<Exception> onNeverRan)
            {
                _work = work;
                _onNeverRan = onNeverRan;
            }

            /// <summary>
            /// Exceptions from the callback are swallowed so they cannot escape the external event.
            /// </summary>
            public void Fail(Exception ex) { try { _onNeverRan?.Invoke(ex); } catch { } }

            public void Execute()
            {
                try
                {
                    var uiapp = DMRequestHandler.CurrentUIApplication;
                    if (uiapp == null)
                    {
                        Fail(new InvalidOperationException("DMRequestHandler.CurrentUIApplication was null. ExternalEvent did not run with a UIApplication context; the detached work was skipped."));
                        return;
                    }
                    using (new DMUtil.WorkeshareCaches())
                    using (McpUnits.Begin(uiapp, _call))
                    {
                        _work(uiapp);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions thrown by the work itself are also reported through onNeverRan.
                    Fail(ex);
                }
            }
        }


        private sealed class TcsRequest<T> : IDMRequest, IFailableRequest
        {
            private readonly Func<Autodesk.Revit.UI.UIApplication, T> _work;
            private readonly TaskCompletionSource<T> _tcs;
            private readonly bool _readOnly;
            private readonly McpUnits.CallState _call = McpUnits.CaptureCall();

            public TcsRequest(Func<Autodesk.Revit.UI.UIApplication, T> work, TaskCompletionSource<T> tcs, bool readOnly)
            {
                _work = work;
                _tcs = tcs;
                _readOnly = readOnly;
            }

            /// <summary>
            /// TrySetException leaves a task that is already completed unchanged.
            /// </summary>
            public void Fail(Exception ex) { _tcs.TrySetException(ex); }

            public void Execute()
            {
                try
                {
                    var uiapp = DMRequestHandler.CurrentUIApplication;
                    if (uiapp == null)
                    {
                        _tcs.TrySetException(new InvalidOperationException("DMRequestHandler.CurrentUIApplication was null. ExternalEvent did not run with a UIApplication context."));
                        return;
                    }

                    // Every task-based request refreshes the active-document snapshot and sync
                    // subscription before its work runs; detached requests do neither.
                    McpServerHost.CaptureActiveDocSnapshot(uiapp);
                    McpSyncWatcher.EnsureSubscribed(uiapp);

                    T result;
                    using (new DMUtil.WorkeshareCaches())
                    using (McpUnits.Begin(uiapp, _call))
                    {
                        if (!_readOnly)
                            result = _work(uiapp);
                        else
                        {
                            // Read-only calls also collect and delete warnings. These are attached
                            // only when the result is a JObject; otherwise AttachWarnings receives
                            // null and adds nothing.
                            using (var ignore = new SuppressRevitWarnings(uiapp.Application))
                            {
                                result = _work(uiapp);
                                ignore.AttachWarnings(result as Newtonsoft.Json.Linq.JObject);
                            }
                        }
                        // The units report is attached after the warnings scope closes but while
                        // the units scope is still open.
                        McpUnits.AttachReport(result);
                    }
                    _tcs.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    _tcs.TrySetException(ex);
                }
            }
        }
    }
}
