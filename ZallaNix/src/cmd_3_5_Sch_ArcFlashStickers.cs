/*
 * Revit external command that opens the arc-flash sticker printing dialog for the active document
 * and waits until it closes.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace ZallaNix {
  [Transaction(TransactionMode.Manual)]
  public class cmd_3_5_Sch_ArcFlashStickers:IExternalCommand {
    public static string name = "Arc-Flash Stickers";
    /// <summary>
    /// Computed once, when the class is first used, and used only when reporting an exception.
    /// </summary>
    public static string errorName = DMCommand.SchedulesErrorName(name);
    public Result Execute(ExternalCommandData commandData,
      ref string message,
      ElementSet elements) {
      using (DMAnalytics.BeginCommand()) {
        DMThread.currentForm = null;

        try {
          if (DMCommand.CheckProjectDocument(commandData)) {
            DMAnalytics.ArmCommand(name);
            using (new DMUtil.WorkeshareCaches()) {
              ZallaNix.UIForm.PrintArcFlashStickersView v =
                new ZallaNix.UIForm.PrintArcFlashStickersView(
                  commandData.Application.ActiveUIDocument.Document);
              // The dialog is modal, so the worksharing cache scope stays open until the user
              // closes it.
              v.ShowDialog();
            }
          }
        } catch (Exception e) {
          DMCommand.HandleException(errorName, commandData.Application.Application, e);
          return Result.Failed;
        }

        return Result.Succeeded;
      }
    }
  }
}
