/*
 * Opens the Quality_Control form on the active project once the shared document and license checks
 * pass. Any exception is reported together with the Revit version, and the command then returns
 * Failed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using ZallaNix.UIForm;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Electrical;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_1_6_Project_OverrideReview : IExternalCommand
    {
        public static string name = "Override\nReview";

        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                DMThread.currentForm = null;

                try
                {
                    if (DMCommand.CheckProjectDocument(commandData))
                    {
                        // Armed only after the checks pass. When they fail, no form opens and the
                        // command still returns Succeeded.
                        DMAnalytics.ArmCommand(name);
                        // The caches live only while the form is built and shown.
                        using (new DMUtil.WorkeshareCaches())
                        {
                            Quality_Control form = new Quality_Control(commandData.Application.ActiveUIDocument, DMUtil.RemoveLinebreaks(name), false);
                            // The form can be canceled while it is being constructed, and then it
                            // is never shown.
                            if (!form.IsCanceled)
                            {
                                form.ShowDialog();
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
