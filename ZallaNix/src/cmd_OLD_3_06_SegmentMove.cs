/*
 * Revit command that checks the active document and view, then runs
 * OneLineDiagram.SegmentMoveCommand with the active UI document while a WorkeshareCaches scope is
 * open. Failures are reported with errorName and return Result.Failed.
 */
using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix;

namespace ZallaNix
{
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class cmd_OLD_3_06_SegmentMove : IExternalCommand
    {
        public static string name = "Segment\nMove";

        public static string errorName = DMCommand.OneLineErrorName(name);

        /// <summary>
        /// Moves a visual section which is an electrical device
        /// <param name="commandData"></param>
        /// <param name="message"></param>
        /// <param name="elements"></param>
        /// <returns></returns>
        /// 
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
			// The analytics scope encloses the catch and both returns, so it is disposed whether
			// the command succeeds, fails or does nothing.
			using (DMAnalytics.BeginCommand())
			{
				try
				{
					if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
					{
						DMAnalytics.ArmCommand(name);

						// The cache object is disposed as soon as the move returns or throws.
						using (new DMUtil.WorkeshareCaches())
						{
							OneLineDiagram.SegmentMoveCommand(commandData.Application.ActiveUIDocument, errorName);
						}
					}
					
				}
				catch (Exception ex)
				{
					DMCommand.HandleException(errorName, commandData.Application.Application, ex);
					return Result.Failed;
				}
				return Result.Succeeded;
			}
        }
    }
}
