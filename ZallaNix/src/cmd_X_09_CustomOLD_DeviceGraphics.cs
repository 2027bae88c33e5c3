/*
 * Shows the single-line diagram device graphics form for the active UI document after the
 * project-document check. No transaction group or WorkeshareCaches scope surrounds the dialog, so
 * any changes it makes come from transactions it opens itself.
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
    public class cmd_X_09_CustomOLD_DeviceGraphics : IExternalCommand
    {
        public static string name = "Single-Line Diagram Device Graphics";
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
                    FileOneLineGraphicsView oneLineGraphicsForm = new FileOneLineGraphicsView(commandData.Application.ActiveUIDocument);
                    // The command returns only after this modal call closes. The dialog's result
                    // is not inspected, so the command reports Succeeded however the form was
                    // closed.
                    oneLineGraphicsForm.ShowDialog();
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
