/*
 * Revit command that runs OneLineDiagram.SingleLineMove on the active UI document after the
 * document and view checks pass. A WorkeshareCaches scope surrounds the call, and any exception is
 * mapped to Result.Failed.
 */
using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix;

namespace ZallaNix
{
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class cmd_OLD_X_Move : IExternalCommand
    {
        public static string name = "Move";

        public static string errorName = DMCommand.OneLineErrorName(name);

        /// <summary>
        /// Moves a visual symbol which is a version of an electrical device
        /// <param name="commandData"></param>
        /// <param name="message"></param>
        /// <param name="elements"></param>
        /// <returns></returns>
        /// 
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
			// BeginCommand's scope wraps everything, so the analytics object is disposed on both
			// the Failed and the Succeeded return.
			using (DMAnalytics.BeginCommand())
			{
				try
				{
					if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
					{
						// This line is reached only when both checks pass, so rejected runs are
						// never armed.
						DMAnalytics.ArmCommand(name);

						using (new DMUtil.WorkeshareCaches())
						{
								OneLineDiagram.SingleLineMove(commandData.Application.ActiveUIDocument, errorName);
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
