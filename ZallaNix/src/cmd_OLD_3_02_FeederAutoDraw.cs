using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix;

namespace ZallaNix
{
    /// <summary>
    /// Manual mode: RedrawFeederAutomatic opens its own transactions.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class cmd_OLD_3_02_FeederAutoDraw : IExternalCommand
    {
        public static string name = "Feeder\nAuto Draw";

        public static string errorName = DMCommand.OneLineErrorName(name);

        /// <summary>
        /// Creates a default feeder routings between all relationships of the selected device
        /// on one-line only, off-model in AutoCad Speak
        /// </summary>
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
					// Runs only in a project document with a view that passes the one-line check.
					// Otherwise it does nothing and returns Succeeded.
					if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
					{
						DMAnalytics.ArmCommand(name);

						// The cache is disposed after the automatic redraw, even when it throws.
						using (new DMUtil.WorkeshareCaches())
						{
							// This is the automatic counterpart of Feeder Manual Draw and works
							// from the active UI document.
							OneLineDiagram.RedrawFeederAutomatic(commandData.Application.ActiveUIDocument, errorName);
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
