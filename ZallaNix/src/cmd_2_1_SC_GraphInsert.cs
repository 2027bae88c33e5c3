/*
 * Lets the user insert a selective coordination graph through a modal dialog, and gathers every
 * change the dialog commits into one transaction group. The checks run first and return Succeeded
 * with no changes when they fail. Only after they pass is the command armed, the group started and
 * the dialog shown. Any exception goes to DMCommand.HandleException and gives Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.UIForm;
using System;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_2_1_SC_GraphInsert : IExternalCommand
    {
        /// <summary>
        /// The line break is kept for analytics arming and error reporting, and is removed when the
        /// same text names the transaction group.
        /// </summary>
        public static string name = "Graph\nInsert";
        public static string namePulldown = "Insert Selective Coordination Graph";
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            using (var action = DMAnalytics.BeginCommand())
            {
                DMThread.currentForm = null;
                try
                {
                    if (!DMCommand.CheckProjectDocument(commandData))
                    {
                        // A failed check ends the command as Succeeded, not Failed, so no error is
                        // raised. No transaction has been opened at this point.
                        return Autodesk.Revit.UI.Result.Succeeded;
                    }

                    Document document = commandData.Application.ActiveUIDocument.Document;

                    if (!DMUtil.IsDraftingView(document))
                    {
                        return Autodesk.Revit.UI.Result.Succeeded;
                    }

                    DMAnalytics.ArmCommand(name);
                    using (TransactionGroup tg = new TransactionGroup(commandData.Application.ActiveUIDocument.Document, DMUtil.RemoveLinebreaks(name)))
                    {
                        using (new DMUtil.WorkeshareCaches())
                        {
                            tg.Start();
                            InsertSelectiveCoordinationGraphViewModel mod = new InsertSelectiveCoordinationGraphViewModel(
                                commandData.Application.ActiveUIDocument);
                            mod.DialogTitle = "Insert Selective Coordination Graph";
                            InsertSelectiveCoordinationGraphView view = new InsertSelectiveCoordinationGraphView(mod);
                            view.ShowDialog();
                            // Assimilate merges the transactions committed while the dialog was
                            // open into a single undo entry. If the dialog throws, the group is
                            // disposed unfinished and its transactions are rolled back.
                            tg.Assimilate();
                        }
                    }
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException(name, commandData.Application.Application, ex);
                    return Autodesk.Revit.UI.Result.Failed;
                }
                return Autodesk.Revit.UI.Result.Succeeded;
            }
        }
    }
}
