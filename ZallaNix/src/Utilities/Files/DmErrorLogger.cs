using System;

namespace ZallaNix.Utilities.Files
{
    /// <summary>Records an error that was caught and not shown to the user, as a handled error.</summary>
    public static class DmErrorLogger
    {
        public static void LogError(Exception ex, string message) => DMCommand.LogHandledException(message, ex);
    }
}
