using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix;

namespace ZallaNix
{
    /// <summary>
    /// Manual mode: FeederSegmentBreak opens its own transactions.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class cmd_OLD_3_08_SegmentBreak : IExternalCommand
    {
        public static string name = "Segment\nBreak";

        public static string errorName = DMCommand.OneLineErrorName(name);

        /// <summary>
        /// Activates a move for a section of a circuit branch
        /// allows the user to options such as joining it to another section
        /// or making it vertical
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
					// The break runs only when both the document check and the one-line view check
					// pass. Otherwise the command returns Succeeded without doing anything.
					if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
					{
						DMAnalytics.ArmCommand(name);

						// The worksharing cache is disposed after the break, including when it
						// throws.
						using (new DMUtil.WorkeshareCaches())
						{
							// This works from the active UI document.
							OneLineDiagram.FeederSegmentBreak(commandData.Application.ActiveUIDocument, errorName);
						}
					}
					
				}
				catch (Exception ex)
				{
					// Failures are reported under this command's error name and the command
					// returns Failed.
					DMCommand.HandleException(errorName, commandData.Application.Application, ex);
					return Result.Failed;
				}
				return Result.Succeeded;
			}
        }
    }
}
