using System;

namespace ZallaNix
{
    /// <summary>
    /// Releases the COM objects the add-in created (the breaker database connections) that are
    /// no longer referenced, when the process exits. Installed once from OnStartup.
    /// </summary>
    internal static class ComObjectCleanup
    {
        public static void Install()
        {
            // Finalizing the unreferenced runtime callable wrappers releases their COM objects;
            // .NET runs no finalizers on exit by itself.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { GC.Collect(); GC.WaitForPendingFinalizers(); };
        }
    }
}
