/*
 * Revit command that clears DMThread.currentForm and checks the active document and view. It then
 * calls OneLineDiagram.AddModifyGraphic with the UI application and the DMProduct.Elec value,
 * inside a WorkeshareCaches scope.
 */
using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix;

namespace ZallaNix
{
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class cmd_OLD_4_1_AddModifyGraphic : IExternalCommand
    {
        public static string name = "Add/Modify\nGraphic";

        public static string errorName = DMCommand.OneLineErrorName(name);

        /// <summary>
        /// Change the graphic portion of a certain element_property
        /// </summary>
        /// <param name="commandData"></param>
        /// <param name="message"></param>
        /// <param name="elements"></param>
        /// <returns></returns>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
			using (DMAnalytics.BeginCommand())
			{
				// The reset happens before the try block, so it takes effect even when a check
				// fails or the command later throws.
				DMThread.currentForm = null;
				try
				{
					if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
					{
						DMAnalytics.ArmCommand(name);

						using (var wsCaches = new DMUtil.WorkeshareCaches())
						{
							// This call receives the UIApplication, not the active UIDocument that
							// many sibling commands pass, along with a fixed product value.
							OneLineDiagram.AddModifyGraphic(commandData.Application, errorName, ZallaNix.Utilities.Shared.DMProduct.Elec);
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
