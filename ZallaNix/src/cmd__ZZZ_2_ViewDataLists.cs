/*
 * Shows data lists for whichever kind of document is active, branching on IsFamilyDocument. Family
 * documents go to ElectricalSchemas.ViewFamilyDataLists and all others to
 * ElectricalSchemas.ViewDataLists. There is no document check or analytics arming, and exceptions
 * are reported under View Data Lists.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.UIForm;
using System;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd__ZZZ_2_ViewDataLists : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            using (var action = DMAnalytics.BeginCommand())
            {
                DMThread.currentForm = null;
                try
                {
                    // Every document takes one of the two branches, so unlike the model data lists
                    // command, no document type exits early.
                    if (commandData.Application.ActiveUIDocument.Document.IsFamilyDocument)
                    {
                        ElectricalSchemas.ViewFamilyDataLists(commandData.Application.ActiveUIDocument);
                    }
                    else
                    {
                        ElectricalSchemas.ViewDataLists(commandData.Application.ActiveUIDocument);
                    }
                    return Autodesk.Revit.UI.Result.Succeeded;
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException("View Data Lists", commandData.Application.Application, ex);
                    return Autodesk.Revit.UI.Result.Failed;
                }
            }
        }
    }
}
