/*
 * Opens the project feeder ID schedule form inside a transaction group, so the changes made while
 * the dialog is open become a single undo entry. The form is only shown after the shared checks
 * pass. Errors are reported with the Revit version and return Failed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using ZallaNix.UIForm;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_X_07_Custom_FeederIds : IExternalCommand
    {
        public static string name = "Project Feeder ID Schedule";

        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                DMThread.currentForm = null;

                try
                {
                    if (DMCommand.CheckProjectDocument(commandData))
                    {
                        DMAnalytics.ArmCommand(name);
                        // The form is built before the group starts, so anything done during
                        // construction falls outside the group.
                        FeederIdView form = new FeederIdView(commandData.Application.ActiveUIDocument, false);
                        using (Autodesk.Revit.DB.TransactionGroup tg = new Autodesk.Revit.DB.TransactionGroup(commandData.Application.ActiveUIDocument.Document, DMUtil.RemoveLinebreaks(name)))
                        {
                            using (new DMUtil.WorkeshareCaches())
                            {
                                tg.Start();
                                form.ShowDialog();
                                // Assimilate merges every transaction committed while the dialog
                                // was open into one undo entry named after the command. If
                                // ShowDialog throws, this line is skipped, and disposing the
                                // still-started group rolls those changes back.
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
