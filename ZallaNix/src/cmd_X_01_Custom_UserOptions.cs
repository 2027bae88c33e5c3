/*
 * Shows the user options dialog, built as a model wrapped by a view model and then a view, and
 * saves the model only when the dialog returns true. None of the three objects is given a
 * document, and no project-document check runs first.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.UIForm;
using System;

namespace ZallaNix
{
  [Transaction(TransactionMode.Manual)]
  public class cmd_X_01_Custom_UserOptions : IExternalCommand
  {
    public static string name = "User Options";

    public Result Execute(ExternalCommandData commandData,
                          ref string message,
                          ElementSet elements)
    {
      using (DMAnalytics.BeginCommand())
      {
        DMThread.currentForm = null;

        try
        {
          DMAnalytics.ArmCommand(name);

          UserOptionsModel model = new UserOptionsModel();
          UserOptionsViewModel viewModel = new UserOptionsViewModel(model);
          UserOptionsView view = new UserOptionsView(viewModel);
          // Any result other than true skips model.Save, so edits held in the model are not
          // written.
          if (view.ShowDialog() == true)
          {
            model.Save();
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
