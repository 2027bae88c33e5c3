/*
 * Revit command that clears DMThread.currentForm and, once the project and view checks pass, hands
 * the full ExternalCommandData to OneLineDiagram.ChangeLink while a WorkeshareCaches scope is
 * open.
 */
using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class cmd_OLD_4_3_ChangeLink : IExternalCommand
    {
        public static string name = "Change\nLink";

        public static string errorName = DMCommand.OneLineErrorName(name);

        /// <summary>
        /// Change a link between two one-lines as different pairs and
        /// can be used to re-oriented connections
        /// </summary>
        /// <param name="commandData"></param>
        /// <param name="message"></param>
        /// <param name="elements"></param>
        /// <returns></returns>
        /// 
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

						using (new DMUtil.WorkeshareCaches())
						{
							// ChangeLink gets commandData itself, so a single argument gives it
							// both the UI application and the active document.
							OneLineDiagram.ChangeLink(commandData, errorName);
						}
					}
					
				}
				catch (Exception ex)
				{
					// The catch covers the checks as well as ChangeLink, so an exception from
					// either is reported under errorName and returns Failed.
					DMCommand.HandleException(errorName, commandData.Application.Application, ex);
					return Result.Failed;
				}
				return Result.Succeeded;
			}
        }
    }
}
