using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix;

namespace ZallaNix
{
    /// <summary>
    /// Manual mode: the copy routine must open its own transactions to change the model.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class cmd_OLD_2_2_CopyCreate : IExternalCommand
    {
        public static string name = "Copy\nCreate";

        /// <summary>
        /// Label for a pulldown entry, kept apart from the button name, which holds a line break.
        /// </summary>
        public static string namePulldown = "Copy and Create";

        public static string errorName = DMCommand.OneLineErrorName(name);

        /// <summary>
        /// Copies and "creates" an exact copy of an electrical device
        /// takes remaining control routing and distributes it.
        /// can also help with identifying control points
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
					// Runs only in a project document whose active view passes the one-line check.
					// Otherwise it returns Succeeded without doing anything.
					if(DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
					{
						DMAnalytics.ArmCommand(name);

						using (var wsCaches = new DMUtil.WorkeshareCaches())
						{
							// The Create copy type selects the create path of the shared copy
							// routine. Copy and Place uses the same routine with Place.
							OneLineDiagram.Copy(OneLineDiagram.CopyType.Create, commandData.Application, errorName);
						}
					}

				}
				catch (Exception ex)
				{
					// Any exception from the copy is reported and turned into Failed rather than
					// passed on to Revit.
					DMCommand.HandleException(errorName, commandData.Application.Application, ex);
					return Result.Failed;
				}
				return Result.Succeeded;
			}
        }
    }
}
