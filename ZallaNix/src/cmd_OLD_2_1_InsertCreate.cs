using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix;

namespace ZallaNix
{
    /// <summary>
    /// Manual mode: CreateDevice opens its own transactions.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class cmd_OLD_2_1_InsertCreate : IExternalCommand
    {
        public static string name = "Insert\nCreate";

        /// <summary>
        /// Pulldown text without a line break, separate from the button name.
        /// </summary>
        public static string namePulldown = "Insert and Create";

        public static string errorName = DMCommand.OneLineErrorName(name);

        /// <summary>
        /// Creates an electrical device add it to the model and add it to
        /// one-line only which was the previous ctrl button functionality
        /// </summary>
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
					// Device creation needs a project document with a one-line view active. If
					// either check fails, nothing runs and Succeeded is returned.
					if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
					{
						DMAnalytics.ArmCommand(name);

						// The cache is disposed after CreateDevice, even when it throws.
						using (var wsCaches = new DMUtil.WorkeshareCaches())
						{
							// This takes the full command data, not just the active document,
							// unlike most segment commands.
							OneLineDiagram.CreateDevice(commandData, errorName);
						}
					}
				}
				catch (Exception ex)
				{
					// Any exception is reported under the error name and the command returns
					// Failed.
					DMCommand.HandleException(errorName, commandData.Application.Application, ex);
					return Result.Failed;
				}
				return Result.Succeeded;
			}
        }
    }
}
