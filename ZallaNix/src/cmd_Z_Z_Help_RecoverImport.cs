/*
 * Passes the active UIDocument to Recover.Import under the usual analytics scope. No
 * CheckProjectDocument gate runs first, and exceptions are sent to HandleException and return
 * Result.Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace ZallaNix
{
  [Transaction(TransactionMode.Manual)]
  public class cmd_Z_Z_Help_RecoverImport : IExternalCommand
  {
    public static string name = "Recover Import";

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
          // No TransactionGroup wraps this call, so each transaction Recover.Import commits stays
          // a separate undo entry.
          Recover.Import(commandData.Application.ActiveUIDocument);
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
