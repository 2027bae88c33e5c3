/*
 * Opens the conduit size editor on the active project document inside a TransactionGroup named
 * from name, so edits committed while the dialog is open become one undo entry. The model is
 * created from the document before the group starts, then wrapped by the view model and the view.
 * Exceptions reach HandleException and return Result.Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using ZallaNix.UIForm;

namespace ZallaNix
{
  [Transaction(TransactionMode.Manual)]
  public class cmd_X_04_Custom_ConduitSizes : IExternalCommand
  {
    public static string name = "Conduit Sizes";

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
            EditConduitSizeModel model = new EditConduitSizeModel(commandData.Application.ActiveUIDocument.Document);
            EditConduitSizeViewModel viewModel = new EditConduitSizeViewModel(model);
            EditConduitSizeView view = new EditConduitSizeView(viewModel);
            using (TransactionGroup trans = new TransactionGroup(commandData.Application.ActiveUIDocument.Document, DMUtil.RemoveLinebreaks(name)))
            {
              using (new DMUtil.WorkeshareCaches())
              {
                trans.Start();
                view.ShowDialog();
                // Runs regardless of the dialog result, so every committed edit is kept. If an
                // exception skips this line, the started group is rolled back when it is disposed.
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
