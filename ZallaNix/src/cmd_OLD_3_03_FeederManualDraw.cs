using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix;

namespace ZallaNix
{
    /// <summary>
    /// Manual mode: RedrawFeederFree opens its own transactions.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class cmd_OLD_3_03_FeederManualDraw : IExternalCommand
    {
        public static string name = "Feeder\nManual Draw";

        public static string errorName = DMCommand.OneLineErrorName(name);

        /// <summary>
        /// Modifies a feeder routing that already exists by using the transaction button
        /// that starts on a branch connection will prompt the user to connect that branch
        /// back to a different provider device
        /// <param name="commandData"></param>
        /// <param name="message"></param>
        /// <param name="elements"></param>
        /// <returns></returns>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
			using (DMAnalytics.BeginCommand())
			{
				try
				{
					// Feeder redraw needs a project document and a view that passes the one-line
					// check. Otherwise nothing happens and Succeeded is returned.
					if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
					{
						DMAnalytics.ArmCommand(name);

						// The cache is scoped to the redraw call only.
						using (new DMUtil.WorkeshareCaches())
						{
							// This is the manual, free-form redraw. The Auto Draw command calls
							// RedrawFeederAutomatic instead.
							OneLineDiagram.RedrawFeederFree(commandData.Application.ActiveUIDocument, errorName);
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
