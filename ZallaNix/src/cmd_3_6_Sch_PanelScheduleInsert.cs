/*
 * Inserts a panel schedule through PanelScheduleMakerOperations.Insert for the active UI document.
 * Analytics and error reporting are keyed on namePulldown rather than name. The only gate is
 * DMCommand.CheckProjectDocument; there is no drafting-view requirement.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.PanelScheduleMakerNS;
using System;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_3_6_Sch_PanelScheduleInsert : IExternalCommand
    {
        /// <summary>
        /// Both strings are identical here, so using namePulldown below changes nothing visible
        /// until one of them is edited.
        /// </summary>
        public static string name = "Insert Panel Schedule";
        public static string namePulldown = "Insert Panel Schedule";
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
                    DMAnalytics.ArmCommand(namePulldown);
                    using (new DMUtil.WorkeshareCaches())
                    {
                        PanelScheduleMakerOperations.Insert(commandData.Application.ActiveUIDocument);
                    }
                    return Autodesk.Revit.UI.Result.Succeeded;
                }
                catch (Exception ex)
                {
                    // Exceptions from the insert are reported under namePulldown and turned into
                    // Failed. No transaction is opened at this level, so there is nothing here to
                    // roll back.
                    DMCommand.HandleException(namePulldown, commandData.Application.Application, ex);
                    return Autodesk.Revit.UI.Result.Failed;
                }
            }
        }
    }
}
