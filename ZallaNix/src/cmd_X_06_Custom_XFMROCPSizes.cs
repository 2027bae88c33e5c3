/*
 * Opens a dialog for editing transformer OCP sizes, built as a chain of model, view model and view
 * over the active document. All three objects are constructed before the transaction group starts,
 * so whatever their constructors read happens outside the group. Only the modal dialog runs inside
 * the group, and its committed transactions are merged when it closes.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.UIForm;
using System;
namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_X_06_Custom_XFMROCPSizes : IExternalCommand
    {
        public static string name = "Transformer OCP Sizes";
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
                    // An exception in any of these constructors reaches the catch and returns
                    // Failed before any group is created.
                    EditXfmrSizeModel m = new EditXfmrSizeModel(commandData.Application.ActiveUIDocument.Document);
                    EditXfmrSizeViewModel viewMod = new EditXfmrSizeViewModel(m);
                    EditXfmrSizeView view = new EditXfmrSizeView(viewMod);
                    using (TransactionGroup tg = new TransactionGroup(commandData.Application.ActiveUIDocument.Document, DMUtil.RemoveLinebreaks(name)))
                    {
                        using (new DMUtil.WorkeshareCaches())
                        {
                            tg.Start();
                            view.ShowDialog();
                            // Assimilate merges the dialog's committed transactions into one undo
                            // entry named after the command. An exception from the dialog leaves
                            // the group unfinished, so it rolls back on dispose.
                            tg.Assimilate();
                        }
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
