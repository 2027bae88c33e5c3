/*
 * Exports customization data from the active project document by calling
 * ExportCustomization.DoExport inside a TransactionGroup and a DMUtil.WorkeshareCaches scope. Any
 * transactions DoExport commits are merged into one undo entry.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace ZallaNix
{
  [Transaction(TransactionMode.Manual)]
  public class cmd_X_11_Custom_Export : IExternalCommand
  {
    public static string name = "Export";
    /// <summary>
    /// Labels the TransactionGroup, so the undo entry gets this fuller title instead of the button
    /// name.
    /// </summary>
    public static string transactionName = "Export Customization";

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

            using (TransactionGroup trans = new TransactionGroup(commandData.Application.ActiveUIDocument.Document, DMUtil.RemoveLinebreaks(transactionName)))
            {
              using (new DMUtil.WorkeshareCaches())
              {
                trans.Start();
                ExportCustomization.DoExport(commandData.Application.ActiveUIDocument);
                // Reached only when DoExport returns normally. An exception skips it, the started
                // group is rolled back on dispose, and the catch returns Result.Failed.
                trans.Assimilate();
              }
            }
          }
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
