/*
 * Inserts a feeder schedule through FeederSchedule.InsertSchedule for the active UI document.
 * Unlike the other errorName commands, it clears DMThread.currentForm first and skips
 * OneLineDiagram.CheckView, so only the project-document check gates it.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_OLD_3_16_ScheduleInsert : IExternalCommand
    {
        public static string name = "Schedule\nInsert";
        public static string errorName = DMCommand.OneLineErrorName(name);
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
                    using (new DMUtil.WorkeshareCaches())
                    {
                        // The call receives errorName, the same label the catch block reports
                        // under.
                        FeederSchedule.InsertSchedule(commandData.Application.ActiveUIDocument, errorName);
                    }
                    return Autodesk.Revit.UI.Result.Succeeded;
                }
                catch (Exception ex)
                {
                    // The caches scope has already been disposed by the time this runs, since the
                    // using block sits inside the try.
                    DMCommand.HandleException(errorName, commandData.Application.Application, ex);
                    return Autodesk.Revit.UI.Result.Failed;
                }
            }
        }
    }
}
