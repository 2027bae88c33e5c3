/*
 * Revit external command that recalculates the whole project inside one transaction group, so
 * every change made by Calculate.EverythingCommand is merged into a single undo step.
 * NotModifiableSingleton collects elements that cannot be modified during the run and reports them
 * through a filter at the end. After the group closes, the model is synchronized with
 * relinquishing.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities;
using System;

namespace ZallaNix {
  [Transaction(TransactionMode.Manual)]
  public class cmd_1_1_Project_CalcWholeProj : IExternalCommand {
    public static string name = "Calculate\nWhole Project";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
      using (DMAnalytics.BeginCommand()) {
        DMThread.currentForm = null;

        // Runs before the try block, ahead of any transaction.
        SyncWithRelinquishingClass.ClearRunCommand();

        try {
          if (DMCommand.CheckProjectDocument(commandData)) {
            DMAnalytics.DeferCommand(name);
            using (TransactionGroup t = new TransactionGroup(
              commandData.Application.ActiveUIDocument.Document, DMUtil.RemoveLinebreaks(name))) {
              using (new DMUtil.WorkeshareCaches()) {
                t.Start();

                // Check to make sure this is working
                if (t.GetStatus() != TransactionStatus.Started) {
                  DMUtil.MessageBox("Error preparing the model for changes.\n\nTry the command again.");
                  // Returning here disposes the group without assimilating it, so nothing from
                  // this run is kept.
                  return Result.Failed;
                }

                // The cache is cleared so that entries from an earlier command do not reach this
                // report.
                NotModifiableSingleton.Instance.ClearCache();
                NotModifiableSingleton.Instance.reportFilter =
                  (NotModifiableElement n1) => {
                    return Calculate.NotModifiableReportFilter(n1);
                  };

                Calculate.EverythingCommand(
                  commandData.Application.ActiveUIDocument,
                  name);

                NotModifiableSingleton.Instance.Report();

                // Check to make sure this is working
                if (t.GetStatus() != TransactionStatus.Started) {
                  DMUtil.MessageBox("Error in Revit saving changes.\n\nTransaction Status: " +
                    t.GetStatus().ToString());
                  // Leaving without Assimilate lets disposal roll back everything the calculation
                  // did.
                  return Result.Failed;
                }

                t.Assimilate();
              }
            }

            // Runs only after the transaction group has closed, and only when the project check
            // passed.
            SyncWithRelinquishingClass.SyncWithRelinquishing(
              commandData.Application.ActiveUIDocument.Document);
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
