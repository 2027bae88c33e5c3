/*
 * Opens the project prompt dialog for the active document after the shared checks pass. Unlike the
 * company prompt, this command needs a project document and a valid license. Errors are reported
 * without the Revit version and return Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.AI;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_AI_ProjectPrompt : IExternalCommand
    {
        public static string name = "Project Prompt";

        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                    if (DMCommand.CheckProjectDocument(commandData))
                    {
                        DMAnalytics.ArmCommand(name);
                        AIProjectPromptDialog promptDB = new AIProjectPromptDialog(commandData.Application.ActiveUIDocument.Document);
                        promptDB.ShowDialog();
                    }
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException(name, ex);
                    return Result.Failed;
                }

                return Result.Succeeded;
            }
        }
    }
}
