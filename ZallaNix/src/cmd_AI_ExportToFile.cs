/*
 * Passes the active project document to AIExportToFile.Run once the shared document and license
 * checks pass. Errors are reported without the Revit version and return Failed, and failed checks
 * still return Succeeded.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.AI;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_AI_ExportToFile : IExternalCommand
    {
        public static string name = "Export Model as Text";

        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                    if (DMCommand.CheckProjectDocument(commandData))
                    {
                        DMAnalytics.ArmCommand(name);
                        AIExportToFile.Run(commandData.Application.ActiveUIDocument.Document);
                    }
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException(name, ex);
                    return Result.Failed;
                }

                return Result.Succeeded;
            }
        }
    }
}
