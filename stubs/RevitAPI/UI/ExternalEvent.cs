// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Raise queues the handler (once until it has run); the host's idle loop calls RunPending,
    /// which runs the handlers queued so far with the host's UIApplication.
    /// </summary>
    public class ExternalEvent
    {
        private static readonly Queue<ExternalEvent> Pending = new Queue<ExternalEvent>();
        private readonly IExternalEventHandler _handler;

        private ExternalEvent(IExternalEventHandler handler)
        {
            _handler = handler;
        }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            lock (Pending)
            {
                if (Pending.Contains(this)) return ExternalEventRequest.Pending;
                Pending.Enqueue(this);
                return ExternalEventRequest.Accepted;
            }
        }

        public static void RunPending(UIApplication application)
        {
            int count;
            lock (Pending) count = Pending.Count;
            for (; count > 0; count--)
            {
                ExternalEvent next;
                lock (Pending) next = Pending.Dequeue();
                next._handler.Execute(application);
            }
        }
    }
}
