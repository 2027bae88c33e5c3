/*
 * Runs the one-line insert command. Once DMCommand.CheckProjectDocument accepts the active
 * document, it arms analytics under the command name and calls OneLineDiagram.InsertDevice inside
 * a DMUtil.WorkeshareCaches scope. A failed check skips the work, but the command still returns
 * Result.Succeeded. Any exception goes to DMCommand.HandleException and returns Result.Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace ZallaNix
{
  [Transaction(TransactionMode.Manual)]
  public class cmd_OLD_2_3_InsertLink : IExternalCommand
  {
    public static string name = "Insert\nLink";
    public static string namePulldown = "Insert and Link";
    /// <summary>
    /// Derived from name, which contains a line break. This single-line form, not name, is what
    /// InsertDevice and HandleException receive.
    /// </summary>
    public static string errorName = DMCommand.OneLineErrorName(name);

    public Result Execute(ExternalCommandData commandData,
                          ref string message,
                          ElementSet elements)
    {
      using (DMAnalytics.BeginCommand())
      {
        DMThread.currentForm = null;

        try
        {
          if (DMCommand.CheckProjectDocument(commandData))
          {
            DMAnalytics.ArmCommand(name);

            using (new DMUtil.WorkeshareCaches())
            {
              OneLineDiagram.InsertDevice(commandData, errorName);
            }
          }
        }
        catch (Exception ex)
        {
          DMCommand.HandleException(errorName, commandData.Application.Application, ex);
          return Result.Failed;
        }

        return Result.Succeeded;
      }
    }
  }
}
