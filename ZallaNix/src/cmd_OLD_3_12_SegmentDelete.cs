using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix;

namespace ZallaNix
{
    /// <summary>
    /// Manual mode: FeederSegmentDelete opens its own transactions.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class cmd_OLD_3_12_SegmentDelete : IExternalCommand
    {
        public static string name = "Segment\nDelete";

        public static string errorName = DMCommand.OneLineErrorName(name);

        /// <summary>
        /// Removes anything in the circuit that is redundant or unconnected from
        /// 
        /// eg. Removes the segments within the visual drawing that no physical wire
        /// actually makes its way to
        /// eg. Removes the circuit store provider
        /// <param name="commandData"></param>
        /// <param name="message"></param>
        /// <param name="elements"></param>
        /// <returns></returns>
        /// 
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
			using (DMAnalytics.BeginCommand())
			{
				try
				{
					// Deletion runs only in a project document whose active view passes the
					// one-line check. Otherwise nothing is removed and Succeeded is returned.
					if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
					{
						DMAnalytics.ArmCommand(name);

						// The cache is scoped to the delete call and is disposed on success or on
						// exception.
						using (new DMUtil.WorkeshareCaches())
						{
							// This works on the active UI document.
							OneLineDiagram.FeederSegmentDelete(commandData.Application.ActiveUIDocument, errorName);
						}
					}
					
				}
				catch (Exception ex)
				{
					// Any exception is reported under the error name and the command returns
					// Failed. Changes already committed by the delete's own transactions are not
					// undone here.
					DMCommand.HandleException(errorName, commandData.Application.Application, ex);
					return Result.Failed;
				}
				return Result.Succeeded;
			}
        }
    }
}
