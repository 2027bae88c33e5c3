/*
 * Revit external command that recalculates part of the project through Calculate.Part, which
 * handles its own transactions. Meanwhile NotModifiableSingleton gathers elements that could not
 * be changed and reports them afterwards, filtered by Calculate.NotModifiableReportFilter.
 * Synchronization with relinquishing follows the calculation.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities;
using System;

namespace ZallaNix {
  [Transaction(TransactionMode.Manual)]
  public class cmd_1_2_Project_CalcPartOfProj:IExternalCommand {
    public static string name = "Calculate\nPart of Project";
    public Result Execute(ExternalCommandData commandData,
      ref string message,
      ElementSet elements) {
      using (DMAnalytics.BeginCommand()) {
        DMThread.currentForm = null;

        // Complete all transactions before starting (transaction is in logic of UDF)
        SyncWithRelinquishingClass.ClearRunCommand();

        try {
          if (DMCommand.CheckProjectDocument(commandData)) {
            DMAnalytics.DeferCommand(name);
            using (new DMUtil.WorkeshareCaches()) {
            // Reset before the run so that the report covers only this command.
            NotModifiableSingleton.Instance.ClearCache();
            NotModifiableSingleton.Instance.reportFilter = 
              (NotModifiableElement n1)=>{
              return Calculate.NotModifiableReportFilter(n1);
            };
              
            Calculate.Part(commandData, DMUtil.RemoveLinebreaks(name));

            NotModifiableSingleton.Instance.Report();
            }
          }

          // Sits outside the project check, so it runs even when that check fails.
          SyncWithRelinquishingClass.SyncWithRelinquishing(
            commandData.Application.ActiveUIDocument.Document);
        } catch (Exception e) {
          DMCommand.HandleException(name, commandData.Application.Application, e);
          return Result.Failed;
        }

        return Result.Succeeded;
      }
    }
  }
}
