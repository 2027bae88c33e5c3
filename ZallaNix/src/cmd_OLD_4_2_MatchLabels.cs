using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix;

namespace ZallaNix
{
    /// <summary>
    /// Manual mode: MatchLabelsCommand opens its own transactions.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class cmd_OLD_4_2_MatchLabels : IExternalCommand
    {
        public static string name = "Match\nLabels";

        public static string errorName = DMCommand.OneLineErrorName(name);

        /// <summary>
        /// Update the label parameters on a one-line and electrical device
        /// pair because the information has changed on one of the pairs
        /// this command is used instead of the corresponding ribbon panel command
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
					// The command proceeds only for a project document whose active view passes
					// the one-line check.
					if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
					{
						DMAnalytics.ArmCommand(name);

						// The cache is disposed right after the label match, even when it throws.
						using (new DMUtil.WorkeshareCaches())
						{
							// This passes the button name with its line breaks removed ("Match
							// Labels"), not errorName. Only the exception handler below uses
							// errorName.
							OneLineDiagram.MatchLabelsCommand(commandData.Application.ActiveUIDocument, DMUtil.RemoveLinebreaks(name));
						}	
					}
					
				}
				catch (Exception ex)
				{
					// Exceptions still go through the handler under errorName and end as Failed.
					DMCommand.HandleException(errorName, commandData.Application.Application, ex);
					return Result.Failed;
				}
				return Result.Succeeded;
			}
        }
    }
}
