/*
 * Opens the project upload page in the default browser by starting its link with UseShellExecute
 * set, so the shell chooses the handler. The license and active document are not touched.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace ZallaNix
{
  [Transaction(TransactionMode.Manual)]
  public class cmd_Z_04_Help_SendProject : IExternalCommand
  {
    public static string name = "Send Project";

    public Result Execute(ExternalCommandData commandData,
                          ref string message,
                          ElementSet elements)
    {
      using (DMAnalytics.BeginCommand())
      {
        try
        {
          DMAnalytics.ArmCommand(name);
          System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.vendor.example/send") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
          // Unlike the email command, a failure to open the page goes through HandleException and
          // returns Result.Failed.
          DMCommand.HandleException(name, commandData.Application.Application, ex);
          return Result.Failed;
        }

        return Result.Succeeded;
      }
    }
  }
}
