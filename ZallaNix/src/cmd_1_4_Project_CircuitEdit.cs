/*
 * Revit external command that runs circuit editing for the active UI document after the project
 * check, inside a worksharing cache scope. Any exception goes to DMCommand.HandleException and
 * yields Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace ZallaNix {
  [Transaction(TransactionMode.Manual)]
  public class cmd_1_4_Project_CircuitEdit:IExternalCommand {
    public static string name = "Circuit\nEdit";
    public Result Execute(ExternalCommandData commandData,
      ref string message,
      ElementSet elements) {

      using (DMAnalytics.BeginCommand()) {
        DMThread.currentForm = null;

        try {
          if (DMCommand.CheckProjectDocument(commandData)) {
            DMAnalytics.ArmCommand(name);
            using (new DMUtil.WorkeshareCaches()) {
              // The name is passed with its line break, unlike commands that strip it first.
              ZallaNix.UIForm.EditCircuits.EditCircuitCommand(
                commandData.Application.ActiveUIDocument, name);
            }
          }
        } catch (Exception e) {
          DMCommand.HandleException(name, commandData.Application.Application, e);
          return Result.Failed;
        }

        return Result.Succeeded;
      }
    }
  }
}
