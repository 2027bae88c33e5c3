/*
 * Revit external command that opens the location in Main.sDocBase through shell execution, so the
 * operating system chooses the program that opens it.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix {
  [Transaction(TransactionMode.Manual)]
  public class cmd_Z_01_Help_Help : IExternalCommand {
    public static string name = "Help";
    public Result Execute(ExternalCommandData commandData,
      ref string message,
      ElementSet elements) {
      using (DMAnalytics.BeginCommand()) {
        // Unlike the other commands, it makes no project check and does not reset
        // DMThread.currentForm. A failure to start the process goes to DMCommand.HandleException.
        try {
          DMAnalytics.ArmCommand(name);
          Process.Start(new ProcessStartInfo {
            FileName = Main.sDocBase,
            UseShellExecute = true
          });
        } catch (Exception e) {
          DMCommand.HandleException(name, commandData.Application.Application, e);
          return Result.Failed;
        }
        return Result.Succeeded;
      }
    }
  }
}
