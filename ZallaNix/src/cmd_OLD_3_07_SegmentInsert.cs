/*
 * Revit command that runs OneLineDiagram.FeederSegmentAdd on the active UI document after the
 * project and view checks pass, keeping a WorkeshareCaches scope open for the duration of that
 * call.
 */
using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix;

namespace ZallaNix
{
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class cmd_OLD_3_07_SegmentInsert : IExternalCommand
    {
        public static string name = "Segment\nInsert";

        public static string errorName = DMCommand.OneLineErrorName(name);

        /// <summary>
        /// Adds sections or cuts between two devices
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
					if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
					{
						// ArmCommand sits after the checks, so a run rejected by either check is
						// never armed for analytics.
						DMAnalytics.ArmCommand(name);

						using (new DMUtil.WorkeshareCaches())
						{
							OneLineDiagram.FeederSegmentAdd(commandData.Application.ActiveUIDocument, errorName);
						}
					}
					
				}
				catch (Exception ex)
				{
					// commandData.Application.Application is Revit's application-level object, not
					// the UI application used to reach the document above.
					DMCommand.HandleException(errorName, commandData.Application.Application, ex);
					return Result.Failed;
				}
				return Result.Succeeded;
			}
        }
    }
}
