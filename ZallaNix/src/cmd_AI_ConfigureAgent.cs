/*
 * Opens the AI agent configuration dialog after confirming that a document is open and the license
 * check passes. Errors are reported without a Revit version line and return Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.AI;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_AI_ConfigureAgent : IExternalCommand
    {
        public static string name = "Configure AI Agent";

        public Autodesk.Revit.UI.Result Execute(
            ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                    UIDocument uidoc = commandData.Application.ActiveUIDocument;
                    // With no open document the command explains why and returns Succeeded,
                    // because the license check below needs the active document.
                    if (uidoc == null || uidoc.Document == null)
                    {
                        DMUtil.MessageBox(
                            "Open a project before configuring an AI agent.\n\n" +
                            "ElectroBIM checks your license when this command runs, and that " +
                            "requires an open project.");
                        return Result.Succeeded;
                    }

                    // Only the license is checked here, not the family-document, configuration and
                    // document checks that CheckProjectDocument adds. A failed check shows nothing
                    // more and still returns Succeeded.
                    if (DMLicense.CheckJustLicense(false, uidoc, Main.releaseDate))
                    {
                        DMAnalytics.ArmCommand(name);
                        AIConfigureAgentDialog dialog = new AIConfigureAgentDialog();
                        dialog.ShowDialog();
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
