/*
 * Revit external command that builds the fault schedule for the active document after the project
 * check, inside a worksharing cache scope.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace ZallaNix {
  [Transaction(TransactionMode.Manual)]
  public class cmd_3_1_Sch_Fault:IExternalCommand {
    public static string name = "Fault";
    public static string namePulldown = "Fault Schedule";
    /// <summary>
    /// Computed once, when the class is first used. The same text labels the schedule call and any
    /// reported exception, while analytics records the short name.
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
              Fault.CreateSchedule(commandData.Application.ActiveUIDocument, errorName);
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
