/*
 * Revit external command that runs Export.DoExport inside a transaction group, so any model
 * changes the export makes are merged into one undo step when it returns.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix {
  [Transaction(TransactionMode.Manual)]
  public class cmd_OLD_5_1_ExportToAutoCAD:IExternalCommand {
    public static string name = "Export\nto AutoCAD";
    public Result Execute(ExternalCommandData commandData,
      ref string message,
      ElementSet elements) {
      using (DMAnalytics.BeginCommand()) {
        DMThread.currentForm = null;

        try {
          if (DMCommand.CheckProjectDocument(commandData)) {
            DMAnalytics.ArmCommand(name);
            // The group is titled with OneLineErrorName(name) rather than the plain command name.
            using (TransactionGroup t = new TransactionGroup(
              commandData.Application.ActiveUIDocument.Document,
              DMCommand.OneLineErrorName(name))) {
              using (new DMUtil.WorkeshareCaches()) {
                t.Start();
                // If DoExport throws, the group is disposed without Assimilate and its changes are
                // rolled back.
                Export.DoExport(commandData.Application.ActiveUIDocument, name);
                t.Assimilate();
              }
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
