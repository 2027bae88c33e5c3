/*
 * Builds the voltage drop review schedule for the active UI document by calling
 * VoltageDrop.CreateUpsizeSchedule. Only the project-document check gates it, and this command
 * itself checks no view type.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_3_3_Sch_VoltageDropReview : IExternalCommand
    {
        public static string name = "Voltage Drop Review";
        public static string namePulldown = "Voltage Drop Review Schedule";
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
                    // Arming comes only after the check passes, so an early exit never reaches it.
                    DMAnalytics.ArmCommand(name);
                    using (new DMUtil.WorkeshareCaches())
                    {
                        VoltageDrop.CreateUpsizeSchedule(commandData.Application.ActiveUIDocument);
                    }
                    // This return sits inside the try, so an exception thrown by the schedule code
                    // reaches the catch and yields Failed instead.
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
