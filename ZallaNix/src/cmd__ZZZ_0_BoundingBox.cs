/*
 * Runs DMUtil.BoundingBoxCommand on the active UI document with no document checks and no
 * analytics arming. Any exception is reported under the literal label Bounding Box Command.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd__ZZZ_0_BoundingBox : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            using (var action = DMAnalytics.BeginCommand())
            {
                DMThread.currentForm = null;
                try
                {
                    // This is called for project and family documents alike, since nothing here
                    // tests the document type.
                    DMUtil.BoundingBoxCommand(commandData.Application.ActiveUIDocument);
                    return Autodesk.Revit.UI.Result.Succeeded;
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException("Bounding Box Command", commandData.Application.Application, ex);
                    return Autodesk.Revit.UI.Result.Failed;
                }
            }
        }
    }
}
