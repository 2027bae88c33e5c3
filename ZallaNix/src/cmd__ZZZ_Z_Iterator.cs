/*
 * Opens the project iterator view for the active document as a modal dialog. It runs none of the
 * shared project-document or license checks and never arms analytics with a command name. Errors
 * are tracked under the class name, given as a literal string, and return Failed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using ZallaNix.UIForm;
using ZallaNix.Utilities;
using ZallaNix.Utilities.ProjectIterator;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd__ZZZ_Z_Iterator : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                DMThread.currentForm = null;

                try
                {
                    // The view model is built first and passed to the view, which shows it
                    // modally.
                    ProjectIteratorViewModel viewModel = new ProjectIteratorViewModel(commandData.Application.ActiveUIDocument.Document);
                    ProjectIteratorView view = new ProjectIteratorView(viewModel);
                    bool? dialogResult = view.ShowDialog();
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException("cmd__ZZZ_Z_Iterator", commandData.Application.Application, ex);
                    return Autodesk.Revit.UI.Result.Failed;
                }

                return Autodesk.Revit.UI.Result.Succeeded;
            }
        }
    }
}
