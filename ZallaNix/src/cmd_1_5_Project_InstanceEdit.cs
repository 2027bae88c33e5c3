/*
 * Revit external command that starts instance editing after the project check. One-line diagram
 * and worksharing caches stay open until the edit returns. Any exception goes to
 * DMCommand.HandleException and yields Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace ZallaNix {
  [Transaction(TransactionMode.Manual)]
  public class cmd_1_5_Project_InstanceEdit:IExternalCommand {
    public static string name = "Instance\nEdit";
    public Result Execute(ExternalCommandData commandData,
      ref string message,
      ElementSet elements) {
      using (DMAnalytics.BeginCommand()) {
        DMThread.currentForm = null;

        try {
          if (DMCommand.CheckProjectDocument(commandData)) {
            DMAnalytics.ArmCommand(name);
            using (new OneLineDiagram.Caches())
            using (new DMUtil.WorkeshareCaches()) {
              // Receives the full command data and the raw name, line break included.
              ZallaNix.UIForm.EditInstance.InstanceEditCommand(
                commandData, name);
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
