/*
 * Exports conduit run data through EvolveConduitRun.Export, which receives the Document rather
 * than the UI document. Only the project-document check gates it, and no transaction group is
 * opened here.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Evolve;
using System;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_4_1_Transfer_EvolveExport : IExternalCommand
    {
        public static string name = "EVOLVE\nExport";
        public static string namePulldown = "EVOLVE Export";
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
                    // Arming follows the check, so a rejected document skips analytics arming.
                    DMAnalytics.ArmCommand(name);
                    using (new DMUtil.WorkeshareCaches())
                    {
                        // This runs inside the WorkeshareCaches scope. That scope is disposed when
                        // the export returns or throws, before the catch block runs.
                        EvolveConduitRun.Export(commandData.Application.ActiveUIDocument.Document);
                    }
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
