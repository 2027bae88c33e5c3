/*
 * Revit command that runs OneLineDiagram.Copy in CopyType.Place mode with the UI application, once
 * the project-document and view checks pass, inside a WorkeshareCaches scope. Its Copy call
 * differs from the copy-and-create command only in the CopyType value it passes.
 */
using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix;


namespace ZallaNix
{
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class cmd_OLD_X_CopyAndPlace : IExternalCommand
    {
		/// <summary>
		/// Unlike most command names here, this one has no line break, so errorName is built from a
		/// single-line string.
		/// </summary>
		public static string name = "Copy and Place";

		public static string errorName = DMCommand.OneLineErrorName(name);

		/// <summary>
		/// Places an electrical device of the same type name in the One-Line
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
					if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
					{
						DMAnalytics.ArmCommand(name);

						using (new DMUtil.WorkeshareCaches())
						{
							OneLineDiagram.Copy(OneLineDiagram.CopyType.Place, commandData.Application, errorName);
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
