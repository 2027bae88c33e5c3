/*
 * Lets the user pick an existing selective coordination graph and regenerates it. After the
 * project-document and drafting-view checks pass and the command is armed,
 * TimeCurrentCurve.SelectCoordinationGraph prompts for the element. Only a non-null result starts
 * a transaction group around TimeCurrentCurve.UpdateGraph, and that group's transactions are
 * merged into one undo step.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.UIForm;
using System;
namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_2_2_SC_GraphUpdate : IExternalCommand
    {
        public static string name = "Graph\nUpdate";
        public static string namePulldown = "Update Selective Coordination Graph";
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
                    UIDocument uidoc = commandData.Application.ActiveUIDocument;
                    // The selection happens before any transaction group exists, so a pick that
                    // returns nothing leaves the document untouched.
                    Element target =
                        TimeCurrentCurve.SelectCoordinationGraph("Select selective coordination graph:", uidoc);

                    // A null target skips the update entirely and still falls through to a
                    // Succeeded result.
                    if (target != null)
                    {
                        using (TransactionGroup tg = new TransactionGroup(commandData.Application.ActiveUIDocument.Document, DMUtil.RemoveLinebreaks(name)))
                        {
                            using (new DMUtil.WorkeshareCaches())
                            {
                                tg.Start();
                                // This runs inside the started group. If it throws, the group is
                                // disposed without Assimilate and its transactions roll back
                                // before the catch reports the error.
                                TimeCurrentCurve.UpdateGraph(uidoc.ActiveView, target, true);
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
