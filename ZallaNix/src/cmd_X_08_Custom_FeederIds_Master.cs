/*
 * Opens the feeder ID form in master mode after the shared checks pass. Errors are reported with
 * the Revit version and return Failed.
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
    public class cmd_X_08_Custom_FeederIds_Master : IExternalCommand
    {
        public static string name = "Master Feeder ID Schedule";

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
                        // Passes true where the project schedule command passes false. Unlike that
                        // command, there is no transaction group and no worksharing cache scope
                        // around the dialog.
                        FeederIdView form = new FeederIdView(commandData.Application.ActiveUIDocument, true);
                        form.ShowDialog();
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
