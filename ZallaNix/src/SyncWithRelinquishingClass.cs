using Autodesk.Revit.DB;

namespace ZallaNix
{
    /// <summary>
    /// Remembers whether the user asked for a synchronize and relinquish after a calculation, and
    /// runs it once the command's transactions are done.
    /// </summary>
    public static class SyncWithRelinquishingClass
    {
        static bool bRunCommand = false;

        public static void SetRunCommand(bool bRun) => bRunCommand = bRun;

        public static void ClearRunCommand() => bRunCommand = false;

        public static void SyncWithRelinquishing(Document doc)
        {
            if (!bRunCommand || doc == null || !doc.IsWorkshared)
                return;
            bRunCommand = false;
            SynchronizeWithCentralOptions options = new SynchronizeWithCentralOptions();
            options.SetRelinquishOptions(new RelinquishOptions(true));
            doc.SynchronizeWithCentral(new TransactWithCentralOptions(), options);
        }
    }
}
