/*
 * Calls DMLicense.CloseNetworkSession with true under the usual analytics scope. No document check
 * or transaction is involved, and any exception goes to HandleException and returns Result.Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace ZallaNix
{
  [Transaction(TransactionMode.Manual)]
  public class cmd_Z_06_Help_CheckInLicense : IExternalCommand
  {
    public static string name = "Check In Floating License";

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
          // The only work this command does; its result is not inspected, so Result.Succeeded
          // follows whenever it returns.
          DMLicense.CloseNetworkSession(true);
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
