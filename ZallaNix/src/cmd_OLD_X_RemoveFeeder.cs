/*
 * Removes a feeder through OneLineDiagram.RemoveFeeder on the active UI document. It uses the same
 * pair of gates as the other one-line commands, DMCommand.CheckProjectDocument then
 * OneLineDiagram.CheckView. It arms analytics under name and runs the removal inside a
 * WorkeshareCaches scope, with errorName for labeling.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_OLD_X_RemoveFeeder : IExternalCommand
    {
        /// <summary>
        /// Unlike most command names here, this one has no line break.
        /// </summary>
        public static string name = "Remove Feeder";
        public static string errorName = DMCommand.OneLineErrorName(name);
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            using (var action = DMAnalytics.BeginCommand())
            {
                try
                {
                    if (!DMCommand.CheckProjectDocument(commandData))
                    {
                        return Autodesk.Revit.UI.Result.Succeeded;
                    }
                    // A false result returns Succeeded before arming, so the removal never runs.
                    if (!OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
                    {
                        return Autodesk.Revit.UI.Result.Succeeded;
                    }
                    DMAnalytics.ArmCommand(name);
                    using (new DMUtil.WorkeshareCaches())
                    {
                        OneLineDiagram.RemoveFeeder(commandData.Application.ActiveUIDocument, errorName);
                    }
                    return Autodesk.Revit.UI.Result.Succeeded;
                }
                catch (Exception ex)
                {
                    // The error is reported under errorName. No transaction is open at this level,
                    // so nothing here rolls back.
                    DMCommand.HandleException(errorName, commandData.Application.Application, ex);
                    return Autodesk.Revit.UI.Result.Failed;
                }
            }
        }
    }
}
