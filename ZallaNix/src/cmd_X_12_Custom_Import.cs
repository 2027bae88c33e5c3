/*
 * Imports customization data into the active project document by calling
 * ImportCustomization.DoImport inside a TransactionGroup and a DMUtil.WorkeshareCaches scope. All
 * transactions the import commits are merged into one undo entry.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace ZallaNix
{
  [Transaction(TransactionMode.Manual)]
  public class cmd_X_12_Custom_Import : IExternalCommand
  {
    public static string name = "Import";
    /// <summary>
    /// Used as the TransactionGroup name, so the undo entry carries this title rather than the
    /// button name.
    /// </summary>
    public static string transactionName = "Import Customization";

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
                ImportCustomization.DoImport(commandData.Application.ActiveUIDocument);
                // Reached only if DoImport returns normally. An exception skips it, and disposing
                // the still-started group rolls back everything the import committed.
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
