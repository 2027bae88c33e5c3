using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Threading;

namespace ZallaNix.Utilities
{
    /// <summary>Work queued for the external event, run in a valid Revit API context.</summary>
    public interface IDMRequest
    {
        void Execute();
    }

    /// <summary>
    /// Placeholder for an empty slot. Taking it runs nothing.
    /// </summary>
    public class NoneRequest : IDMRequest
    {
        public void Execute() { }
    }

    public class DMRequest
    {
        private IDMRequest requestObj;
        public DMRequest(IDMRequest request) { requestObj = request; }
        /// <summary>
        /// The swap is atomic, so each request is taken at most once and the slot is left empty.
        /// </summary>
        public IDMRequest Take()
        {
            return Interlocked.Exchange
              <IDMRequest>(ref requestObj, new NoneRequest());
        }
        /// <summary>
        /// Queues behind a request that has not been taken yet, so both run when it is taken.
        /// </summary>
        public void Make(IDMRequest requestObj)
        {
            IDMRequest pending;
            do pending = this.requestObj;
            while (Interlocked.CompareExchange(ref this.requestObj,
                pending is NoneRequest ? requestObj : new PairRequest(pending, requestObj), pending) != pending);
        }

        private sealed class PairRequest : IDMRequest
        {
            private readonly IDMRequest first, second;
            public PairRequest(IDMRequest first, IDMRequest second) { this.first = first; this.second = second; }
            public void Execute() { try { first.Execute(); } finally { second.Execute(); } }
        }
    }

    public class DMRequestHandler : IExternalEventHandler
    {
        private DMRequest request = new DMRequest(new NoneRequest());
        public DMRequest Request { get => request; }

        public static UIApplication CurrentUIApplication { get; private set; }

        public string GetName()
        {
            return "ElectroBIM External Event";
        }

        /// <summary>
        /// Revit calls this when the external event is raised.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            try
            {
                // Setting the current UIApplication is the first thing to do in order to properly interoperate when our request executes 
                // because the event handler can assume that the global CurrentUIApplication is set correctly globally at any point of control.
                CurrentUIApplication = uiapp;

                IDMRequest request = Request.Take();
                request.Execute();
            }
            finally
            {
                // Cleared even if the request throws, so it is set only while a request runs.
                CurrentUIApplication = null;
            }
        }
    }
}
