using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    /// <summary>
    /// Manual mode: InsertCircuit opens its own transactions.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class cmd_OLD_3_01_CircuitInsert : IExternalCommand
    {
        public static string name = "Circuit\nInsert";

        public static string errorName = DMCommand.OneLineErrorName(name);

        /// <summary>
        /// Allows to wire a pair without clicking on the devices
        /// and with it automatically connecting the routing for other circuits
        /// </summary>
        /// <param name="commandData"></param>
        /// <param name="message"></param>
        /// <param name="elements"></param>
        /// <returns></returns>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
			using (DMAnalytics.BeginCommand())
			{
				// DMThread.currentForm is left as it is here; it is not reset.
				try
				{
					// A failed document or view check skips the insert and still returns
					// Succeeded.
					if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
					{
						DMAnalytics.ArmCommand(name);

						// The cache is disposed after InsertCircuit, including when it throws.
						using (new DMUtil.WorkeshareCaches())
						{
							// This works from the active UI document and its current view.
							OneLineDiagram.InsertCircuit(commandData.Application.ActiveUIDocument, errorName);
						}
					}
					
				}
				catch (Exception ex)
				{
					// Failures are reported under the error name and returned as Failed.
					DMCommand.HandleException(errorName, commandData.Application.Application, ex);
					return Result.Failed;
				}
				return Result.Succeeded;
			}
        }
    }
}
