/*
 * Revit command that calls OneLineDiagram.FeederSegmentOffset with the active UI document inside a
 * WorkeshareCaches scope, provided the active document passes both checks. Any exception is mapped
 * to Result.Failed.
 */
using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix;

namespace ZallaNix
{
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class cmd_OLD_3_09_SegmentOffset : IExternalCommand
    {
        public static string name = "Segment\nOffset";

        public static string errorName = DMCommand.OneLineErrorName(name);

        /// <summary>
        /// Creates offset within a single devices circuit for visual identification
        /// <param name="commandData"></param>
        /// <param name="message"></param>
        /// <param name="elements"></param>
        /// <returns></returns>
        /// 
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
			// DMThread.currentForm is left untouched here, unlike the generate, edit and graphic
			// commands, which clear it before running.
			using (DMAnalytics.BeginCommand())
			{
				try
				{
					if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
					{
						DMAnalytics.ArmCommand(name);

						using (new DMUtil.WorkeshareCaches())
						{
							OneLineDiagram.FeederSegmentOffset(commandData.Application.ActiveUIDocument, errorName);
						}
					}
				}
				catch (Exception ex)
				{
					DMCommand.HandleException(errorName, commandData.Application.Application, ex);
					return Result.Failed;
				}
				// This return is also reached when a check fails, so Succeeded does not mean an
				// offset was applied.
				return Result.Succeeded;
			}
        }
    }
}
