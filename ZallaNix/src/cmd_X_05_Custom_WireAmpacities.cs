/*
 * Opens the wire ampacity editor on the active project document inside a TransactionGroup named
 * from name, so edits committed during the dialog collapse into one undo entry. The model is built
 * from the document before the group starts, then wrapped by the view model and the view.
 * Exceptions are passed to HandleException and return Result.Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using ZallaNix.UIForm;

namespace ZallaNix
{
  [Transaction(TransactionMode.Manual)]
  public class cmd_X_05_Custom_WireAmpacities : IExternalCommand
  {
    public static string name = "Wire Ampacities";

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
            EditWireAmpacityModel model = new EditWireAmpacityModel(commandData.Application.ActiveUIDocument.Document);
            EditWireAmpacityViewModel viewModel = new EditWireAmpacityViewModel(model);
            EditWireAmpacityView view = new EditWireAmpacityView(viewModel);
            using (TransactionGroup trans = new TransactionGroup(commandData.Application.ActiveUIDocument.Document, DMUtil.RemoveLinebreaks(name)))
            {
              using (new DMUtil.WorkeshareCaches())
              {
                trans.Start();
                view.ShowDialog();
                // Called whatever ShowDialog returns, so committed edits always stay. An exception
                // before this point leaves the group started, and disposing it rolls it back.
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
