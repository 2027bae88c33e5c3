/*
 * Revit command that clears DMThread.currentForm and validates the active document and view. It
 * then calls OneLineDiagram.Delete with the active UI document, errorName and DMProduct.Elec, all
 * inside a WorkeshareCaches scope.
 */
using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix;

namespace ZallaNix
{
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class cmd_OLD_4_4_DeleteFromModel : IExternalCommand
    {
        public static string name = "Delete\nfrom Model";

        public static string errorName = DMCommand.OneLineErrorName(name);

        /// <summary>
        /// Deletes selected object in the model and leaves the correct circuit routing
        /// so it does not malfunction
        /// <param name="commandData"></param>
        /// <param name="message"></param>
        /// <param name="elements"></param>
        /// <returns></returns>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
			using (DMAnalytics.BeginCommand())
			{
				DMThread.currentForm = null;
				try
				{
					if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
					{
						DMAnalytics.ArmCommand(name);

						// wsCaches is disposed when Delete returns or throws; on an exception this
						// happens before the catch below runs.
						using (var wsCaches = new DMUtil.WorkeshareCaches())
						{
						    OneLineDiagram.Delete(commandData.Application.ActiveUIDocument, errorName, ZallaNix.Utilities.Shared.DMProduct.Elec);
						}
					}
				}
				catch (Exception ex)
				{
					DMCommand.HandleException(errorName, commandData.Application.Application, ex);
					return Result.Failed;
				}
				// This is also returned when either check fails and nothing is deleted.
				return Result.Succeeded;
			}
        }
    }

}
