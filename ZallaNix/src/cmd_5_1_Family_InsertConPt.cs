/*
 * Inserts a connection point while a family document is open, through
 * OneLineDiagram.InsertConnectionPoint. Instead of the project-document check, it gates on the
 * document being a family document and on a license check. It leaves DMThread.currentForm as it
 * is.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_5_1_Family_InsertConPt : IExternalCommand
    {
        public static string name = "Insert\nConnection Point";
        /// <summary>
        /// This is computed from name once, when the class is initialized. It labels errors both in
        /// the operation and in the catch block.
        /// </summary>
        public static string errorName = DMCommand.OneLineErrorName(name);
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            using (var action = DMAnalytics.BeginCommand())
            {
                try
                {
                    // && short-circuits, so the license check runs only for family documents. A
                    // project document returns Succeeded without it.
                    if (commandData.Application.ActiveUIDocument.Document.IsFamilyDocument && DMLicense.CheckJustLicense(false, commandData.Application.ActiveUIDocument, Main.releaseDate))
                    {
                        DMAnalytics.ArmCommand(name);
                        using (new DMUtil.WorkeshareCaches())
                        {
                            OneLineDiagram.InsertConnectionPoint(commandData.Application, errorName);
                        }
                        return Autodesk.Revit.UI.Result.Succeeded;
                    }
                    else
                    {
                        return Autodesk.Revit.UI.Result.Succeeded;
                    }
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException(errorName, commandData.Application.Application, ex);
                    return Autodesk.Revit.UI.Result.Failed;
                }
            }
        }
    }
}
