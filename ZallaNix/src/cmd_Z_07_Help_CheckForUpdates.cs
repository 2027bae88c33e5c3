/*
 * Runs Version.Check with true and the Revit Application under the usual analytics scope. No
 * document check is needed, and exceptions reach HandleException and return Result.Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace ZallaNix
{
  [Transaction(TransactionMode.Manual)]
  public class cmd_Z_07_Help_CheckForUpdates : IExternalCommand
  {
    public static string name = "Check for Updates";

    public Result Execute(ExternalCommandData commandData,
                          ref string message,
                          ElementSet elements)
    {
      using (DMAnalytics.BeginCommand())
      {
        try
        {
          DMAnalytics.ArmCommand(name);
          // Here currentForm is cleared after ArmCommand and inside the try, whereas most of the
          // other commands clear it before the try.
          DMThread.currentForm = null;

          Version.Check(true, commandData.Application.Application);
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
