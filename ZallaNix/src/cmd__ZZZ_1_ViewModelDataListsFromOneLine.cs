/*
 * Shows the model data lists for the active document through ElectricalSchemas.ViewModelDataLists,
 * skipping family documents. It performs no project-document check and no analytics arming.
 * Exceptions are reported under the label View Model Data Lists.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.UIForm;
using System;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd__ZZZ_1_ViewModelDataListsFromOneLine : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            using (var action = DMAnalytics.BeginCommand())
            {
                DMThread.currentForm = null;
                try
                {
                    // A family document skips the call but still returns Succeeded, and nothing
                    // here reports that the command did no work.
                    if (commandData.Application.ActiveUIDocument.Document.IsFamilyDocument == false)
                    {
                        ElectricalSchemas.ViewModelDataLists(commandData.Application.ActiveUIDocument);
                    }
                    return Autodesk.Revit.UI.Result.Succeeded;
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException("View Model Data Lists", commandData.Application.Application, ex);
                    return Autodesk.Revit.UI.Result.Failed;
                }
            }
        }
    }
}
