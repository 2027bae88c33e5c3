/*
 * Hands curve editing to SelectiveCoordinationGraph.updateSelectiveCoordinationCurve after the
 * project-document and drafting-view checks. Unlike the graph commands, this command opens no
 * transaction group. The callee receives the active UI document and the command name with its line
 * break removed, and any transactions it needs are its own.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.UIForm;
using System;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_2_4_SC_CurveEdit : IExternalCommand
    {
        public static string name = "Curve\nEdit";
        public static string namePulldown = "Edit Curve";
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

                    Document document = commandData.Application.ActiveUIDocument.Document;

                    if (!DMUtil.IsDraftingView(document))
                    {
                        return Autodesk.Revit.UI.Result.Succeeded;
                    }

                    DMAnalytics.ArmCommand(name);
                    using (new DMUtil.WorkeshareCaches())
                    {
                        // This command opens no transaction, and Manual transaction mode supplies
                        // none. Any change to the model therefore has to come from transactions
                        // started inside this call.
                        SelectiveCoordinationGraph.updateSelectiveCoordinationCurve(
                            commandData.Application.ActiveUIDocument,
                            DMUtil.RemoveLinebreaks(name));
                    }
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
