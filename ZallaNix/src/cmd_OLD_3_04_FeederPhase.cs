/*
 * Runs the single-line diagram feeder phase step on the active document, inside a worksharing
 * cache scope. It runs only when the shared checks pass and the drafting-view check passes. Errors
 * are reported with the Revit version and return Failed.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Application = Autodesk.Revit.ApplicationServices.Application;
using ElectricalSystem = Autodesk.Revit.DB.Electrical.ElectricalSystem;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_OLD_3_04_FeederPhase : IExternalCommand
    {
        public static string name = "Feeder\nPhase";
        /// <summary>
        /// Static initialisers run in textual order, so name is already set here; moving this line
        /// above name would build the label from null.
        /// </summary>
        public static string errorName = DMCommand.OneLineErrorName(name);
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                DMThread.currentForm = null;

                try
                {
                    // The drafting-view check runs only after CheckProjectDocument passes, because
                    // && short-circuits.
                    if (DMCommand.CheckProjectDocument(commandData)
                        && DMUtil.IsDraftingView(commandData.Application.ActiveUIDocument.Document))
                    {
                        DMAnalytics.ArmCommand(name);
                        using (var detector = new DMUtil.WorkeshareCaches())
                        {
                            // The step receives errorName, with its Single-Line Diagram prefix, as
                            // its command label.
                            OneLineDiagram.FeederPhaseCommand(commandData.Application.ActiveUIDocument, errorName);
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
