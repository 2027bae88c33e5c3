/*
 * Opens the default mail client on a new message to the support address. It does this by starting
 * a mailto link with UseShellExecute set, which hands the link to the shell's protocol handler.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace ZallaNix
{
  [Transaction(TransactionMode.Manual)]
  public class cmd_Z_03_Help_EmailSupport : IExternalCommand
  {
    public static string name = "Send Email";

    public Result Execute(ExternalCommandData commandData,
                          ref string message,
                          ElementSet elements)
    {
      using (DMAnalytics.BeginCommand())
      {
        try
        {
          DMAnalytics.ArmCommand(name);
          System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:support@vendor.example") { UseShellExecute = true });
        }
        catch (Exception)
        {
          // A failure is shown as a plain message giving the address, not passed to
          // HandleException, and the command still returns Result.Succeeded.
          DMUtil.MessageBox("Error sending email.\n\nManually send an email to support@vendor.example.");
        }

        return Result.Succeeded;
      }
    }
  }
}
