using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix;

namespace ZallaNix
{
    /// <summary>
    /// Manual mode: EquipmentMoveCommand opens its own transactions.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class cmd_OLD_2_6_EquipmentMove : IExternalCommand
    {
        public static string name = "Equipment\nMove";

        public static string errorName = DMCommand.OneLineErrorName(name);

        /// <summary>
        /// Moves visual electrical symbol or device and the circuit attached to it and the
        /// end caps as well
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
					// Requires a project document and an active view that passes the one-line
					// check. A failed check returns Succeeded with no change.
					if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
					{
						DMAnalytics.ArmCommand(name);

						// The worksharing cache is disposed once the move returns or throws.
						using (new DMUtil.WorkeshareCaches())
						{
							// This is separate from SingleLineMove and works on the active UI
							// document.
							OneLineDiagram.EquipmentMoveCommand(commandData.Application.ActiveUIDocument, errorName);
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
