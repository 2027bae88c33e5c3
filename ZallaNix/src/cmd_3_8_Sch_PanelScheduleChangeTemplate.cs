/*
 * Lets the user choose a panel schedule and switch it to another template through
 * PanelScheduleMakerOperations.SelectAndChangeTemplate. It follows the same gate order as the
 * update command: the project-document check, the drafting-view check, analytics arming under
 * namePulldown, and then the operation inside a WorkeshareCaches scope.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.PanelScheduleMakerNS;
using System;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_3_8_Sch_PanelScheduleChangeTemplate : IExternalCommand
    {
        public static string name = "Change Panel Schedule Template";
        public static string namePulldown = "Change Panel Schedule Template";
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            using (var action = DMAnalytics.BeginCommand())
            {
                DMThread.currentForm = null;
                try
                {
                    if (!DMCommand.CheckProjectDocument(commandData))
                    {
                        return Autodesk.Revit.UI.Result.Succeeded;
                    }
                    // The document is read inline rather than into a local, but this is the same
                    // check the graph and update commands run.
                    if (!DMUtil.IsDraftingView(commandData.Application.ActiveUIDocument.Document))
                    {
                        return Autodesk.Revit.UI.Result.Succeeded;
                    }
                    DMAnalytics.ArmCommand(namePulldown);
                    using (new DMUtil.WorkeshareCaches())
                    {
                        // Selection and the template change both happen inside this call; this
                        // command opens no transaction of its own.
                        PanelScheduleMakerOperations.SelectAndChangeTemplate(commandData.Application.ActiveUIDocument);
                    }
                    return Autodesk.Revit.UI.Result.Succeeded;
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException(namePulldown, commandData.Application.Application, ex);
                    return Autodesk.Revit.UI.Result.Failed;
                }
            }
        }
    }
}
