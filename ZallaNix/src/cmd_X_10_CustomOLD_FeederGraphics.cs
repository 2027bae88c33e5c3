/*
 * Shows the single-line diagram feeder graphics form for the active UI document once the
 * project-document check passes, in the same way as the device graphics command. Nothing here
 * opens a transaction group or caches scope, so edits made in the form must be committed by the
 * form's own transactions.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.UIForm;
using System;
using System.Windows.Forms;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_X_10_CustomOLD_FeederGraphics : IExternalCommand
    {
        public static string name = "Single-Line Diagram Feeder Graphics";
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
                    DMAnalytics.ArmCommand(name);
                    FileOneLineFeederView oneLineFeederForm = new FileOneLineFeederView(commandData.Application.ActiveUIDocument);
                    // The result of ShowDialog is ignored. Closing the form in any way gives
                    // Succeeded, and only an exception gives Failed.
                    oneLineFeederForm.ShowDialog();
                    return Autodesk.Revit.UI.Result.Succeeded;
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException(name, commandData.Application.Application, ex);
                    return Autodesk.Revit.UI.Result.Failed;
                }
            }
        }
    }
}
