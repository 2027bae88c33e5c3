/*
 * Revit external command that opens multi-panel editing for the active document once the project
 * check passes. One-line diagram and worksharing caches are held for the whole edit and released
 * in reverse order afterwards. Any exception goes to DMCommand.HandleException, and the command
 * then returns Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace ZallaNix {
  [Transaction(TransactionMode.Manual)]
  public class cmd_1_3_Project_PanelEdit:IExternalCommand {
    public static string name = "Panel\nEdit";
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
              DistributionEquipment.PanelEditMultipleCommand(
                commandData, DMUtil.RemoveLinebreaks(name));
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
