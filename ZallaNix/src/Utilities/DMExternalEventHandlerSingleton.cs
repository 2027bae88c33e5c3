/*
 * Lazily creates one shared pair of a DMRequestHandler and the Revit ExternalEvent built from it.
 * Make stores a request on that handler and raises the event, so Revit runs the handler later in
 * its own API context.
 */
namespace ZallaNix.Utilities
{
    public sealed class DMExternalEventHandlerSingleton
    {
        //Singleton variables
        private static DMExternalEventHandlerSingleton instance = null;
        private static readonly object padlock = new object();

        public static DMExternalEventHandlerSingleton Instance()
        {
            // The lock makes the null check and the creation one atomic step, so concurrent first
            // calls still create only one handler and one ExternalEvent.
            lock (padlock)
            {
                if (instance == null)
                {
                    
                    instance = new DMExternalEventHandlerSingleton();
                }
                return instance;
            }
        }

        private DMExternalEventHandlerSingleton()
        {
            Handler = new DMRequestHandler();
            ExEvent = Autodesk.Revit.UI.ExternalEvent.Create(Handler);
        }

        public void Make(IDMRequest request)
        {
            this.Handler.Request.Make(request);
            this.ExEvent.Raise();
        }

        private DMRequestHandler Handler { get; set; }

        private Autodesk.Revit.UI.ExternalEvent ExEvent { get; set; }
    }
    
  
}
