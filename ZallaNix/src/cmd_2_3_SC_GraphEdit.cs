/*
 * Reopens the selective coordination graph dialog for a graph the user has already placed, so that
 * its settings can be edited. The view model is created on the active UI document and is asked to
 * select a graph before anything else. Only when SelectGraph returns true is a transaction group
 * started, the dialog shown with the edit title, and the group assimilated into one undo entry.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.UIForm;
using System;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_2_3_SC_GraphEdit : IExternalCommand
    {
        public static string name = "Graph\nEdit";
        public static string namePulldown = "Edit Selective Coordination Graph";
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
                    InsertSelectiveCoordinationGraphViewModel mod =
                        new InsertSelectiveCoordinationGraphViewModel(commandData.Application.ActiveUIDocument);
                    // A false result ends the command as Succeeded with no group opened. When the
                    // result is true, the same view model instance is handed to the dialog below.
                    if (mod.SelectGraph())
                    {
                        using (TransactionGroup tg = new TransactionGroup(commandData.Application.ActiveUIDocument.Document, DMUtil.RemoveLinebreaks(name)))
                        {
                            using (new DMUtil.WorkeshareCaches())
                            {
                                tg.Start();
                                InsertSelectiveCoordinationGraphView view = new InsertSelectiveCoordinationGraphView(mod);
                                mod.DialogTitle = "Edit Selective Coordination Graph";
                                view.ShowDialog();
                                // Merging the group's committed transactions here makes the whole
                                // edit one undo entry. An exception before this point leaves the
                                // group unfinished, and it is rolled back on dispose.
                                tg.Assimilate();
                            }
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
