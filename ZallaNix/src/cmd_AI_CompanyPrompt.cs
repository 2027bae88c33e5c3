/*
 * Opens the company prompt dialog without any document or license check, so it runs even with no
 * project open. Errors are reported without a Revit version line and return Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.AI;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_AI_CompanyPrompt : IExternalCommand
    {
        public static string name = "Company Prompt";

        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                    DMAnalytics.ArmCommand(name);
                    AICompanyPromptDialog promptDB = new AICompanyPromptDialog();
                    promptDB.ShowDialog();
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
