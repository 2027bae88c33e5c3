/*
 * Passes the UIApplication to DMLicense.Activate under the usual analytics scope. No
 * project-document check runs, and any exception goes to HandleException and returns
 * Result.Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace ZallaNix
{
  [Transaction(TransactionMode.Manual)]
  public class cmd_Z_05_Help_UL : IExternalCommand
  {
    public static string name = "Update License";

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
          // commandData.Application is the UIApplication. HandleException, by contrast, is given
          // the lower-level Application beneath it.
          DMLicense.Activate(commandData.Application);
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
