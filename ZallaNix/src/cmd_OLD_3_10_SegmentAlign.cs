/*
 * Revit command that runs OneLineDiagram.FeederSegmentAlign on the active UI document once the
 * project-document and view checks pass. A WorkeshareCaches scope surrounds the call, and the
 * command opens no transaction group of its own.
 */
using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix;

namespace ZallaNix
{
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class cmd_OLD_3_10_SegmentAlign : IExternalCommand
    {
        public static string name = "Segment\nAlign";

        public static string errorName = DMCommand.OneLineErrorName(name);

        /// <summary>
        /// Balances circuit branch routing based on the side of the feeder was selected earlier
        /// in the routing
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
				try
				{
					// CheckView receives the Document, while FeederSegmentAlign below receives the
					// UIDocument that owns it.
					if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
					{
						DMAnalytics.ArmCommand(name);

						using (new DMUtil.WorkeshareCaches())
						{
							OneLineDiagram.FeederSegmentAlign(commandData.Application.ActiveUIDocument, errorName);
						}
					}
					
				}
				catch (Exception ex)
				{
					// Any exception, including one thrown by the checks themselves, lands here and
					// yields Result.Failed after HandleException runs.
					DMCommand.HandleException(errorName, commandData.Application.Application, ex);
					return Result.Failed;
				}
				return Result.Succeeded;
			}
        }
    }
}
