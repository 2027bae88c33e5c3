using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    /// <summary>
    /// Manual mode: ConnectUI opens its own transactions.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class cmd_OLD_2_5_Power : IExternalCommand
    {
        public static string name = "Power";

        public static string errorName = DMCommand.OneLineErrorName(name);

        /// <summary>
        /// Allows the user to create a connection between 
        /// devices that are primarily connected to receive power only
        /// </summary>
        /// <param name="commandData"></param>
        /// <param name="message"></param>
        /// <param name="elements"></param>
        /// <returns></returns>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
			using (DMAnalytics.BeginCommand())
			{
				// Unlike the earlier commands, this one does not clear DMThread.currentForm before
				// running.
				try
				{
					// This needs a project document and an active view that passes the one-line
					// check.
					if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
					{
						DMAnalytics.ArmCommand(name);

						// The cache is disposed once the connection routine returns or throws.
						using (var wsCaches = new DMUtil.WorkeshareCaches())
						{
							OneLineDiagram.ConnectUI(commandData.Application.ActiveUIDocument, errorName);
						}
					}
					
				}
				catch (Exception ex)
				{
					// Any exception is reported under this command's error name and the command
					// returns Failed.
					DMCommand.HandleException(errorName, commandData.Application.Application, ex);
					return Result.Failed;
				}
				return Result.Succeeded;
			}
        }
    }
}
