/*
 * Opens the wire size editor on the active project document inside a TransactionGroup named from
 * name, so edits committed while the dialog is open become a single undo entry. The model is built
 * from the document before the group starts, then wrapped by the view model and the view.
 * Exceptions go to HandleException and return Result.Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using ZallaNix.UIForm;

namespace ZallaNix
{
  [Transaction(TransactionMode.Manual)]
  public class cmd_X_03_Custom_WireSizes : IExternalCommand
  {
    public static string name = "Wire Sizes";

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
            EditWireSizeModel model = new EditWireSizeModel(commandData.Application.ActiveUIDocument.Document);
            EditWireSizeViewModel viewModel = new EditWireSizeViewModel(model);
            EditWireSizeView view = new EditWireSizeView(viewModel);
            using (TransactionGroup trans = new TransactionGroup(commandData.Application.ActiveUIDocument.Document, DMUtil.RemoveLinebreaks(name)))
            {
              using (new DMUtil.WorkeshareCaches())
              {
                trans.Start();
                view.ShowDialog();
                // Assimilate runs whatever ShowDialog returns, so committed edits are kept. Only
                // an exception before this line leaves the started group to be rolled back when it
                // is disposed.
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
