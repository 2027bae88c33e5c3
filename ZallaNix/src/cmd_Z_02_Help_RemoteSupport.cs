/*
 * Launches a remote support helper from the install folder. DMUtil.InstallFilePath resolves the
 * file name to a full path. A missing file shows a warning and returns Result.Cancelled; otherwise
 * the program is started with Process.Start and the command succeeds. Errors go to
 * HandleException.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Diagnostics;
using System.IO;

namespace ZallaNix
{
  [Transaction(TransactionMode.Manual)]
  public class cmd_Z_02_Help_RemoteSupport : IExternalCommand
  {
    public static string name = "Remote Support";

    public Result Execute(ExternalCommandData commandData,
                          ref string message,
                          ElementSet elements)
    {
      using (DMAnalytics.BeginCommand())
      {
        DMThread.currentForm = null;

        try
        {
          DMAnalytics.ArmCommand(name);

          string exePath = DMUtil.InstallFilePath("remotesupport.exe");
          if (!File.Exists(exePath))
          {
            // The warning includes the resolved path, so the user can see where the file was
            // expected.
            DMUtil.MessageBoxWarning("Remote Support could not be started because remotesupport.exe was not found.\n\n" + exePath + "\n\nIt may have been excluded when ElectroBIM was installed. Run the ElectroBIM installer again with \"Include Remote Support\" checked to restore it. For help, contact support@vendor.example or 1-800-555-0100 x2.");
            return Result.Cancelled;
          }

          // Any exception thrown while starting the process is caught below and returns
          // Result.Failed.
          Process.Start(exePath);
        }
        catch (Exception ex)
        {
          DMCommand.HandleException(name, commandData.Application.Application, ex);
          return Result.Failed;
        }

        return Result.Succeeded;
      }
    }
  }
}
