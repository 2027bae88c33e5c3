/*
 * Opens the project options dialog inside a TransactionGroup named from name, so that every
 * transaction the dialog commits becomes one undo entry. The group is kept only on a true dialog
 * result. The scopes nest in this order: OneLineDiagram.Caches on the outside, then the group,
 * then DMUtil.WorkeshareCaches. They are disposed in reverse order.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using ZallaNix.UIForm;

namespace ZallaNix
{
  [Transaction(TransactionMode.Manual)]
  public class cmd_X_02_Custom_ProjectOptions : IExternalCommand
  {
    public static string name = "Project Options";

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

            using (new OneLineDiagram.Caches())
            {
              using (TransactionGroup trans = new TransactionGroup(commandData.Application.ActiveUIDocument.Document, DMUtil.RemoveLinebreaks(name)))
              {
                using (new DMUtil.WorkeshareCaches())
                {
                  // The group starts before the dialog is created, so transactions the dialog
                  // commits are collected into it.
                  trans.Start();
                  ProjectOptionsView view = new ProjectOptionsView(commandData.Application.ActiveUIDocument);
                  if (view.ShowDialog() == true)
                  {
                    // Assimilate merges the collected transactions into one undo entry. On any
                    // other result, the group is disposed while still started, and Revit rolls it
                    // back, which undoes the dialog's changes.
                    trans.Assimilate();
                  }
                }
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
