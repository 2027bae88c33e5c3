/*
 * Revit command that follows the same path as the one-line generator but passes false as the last
 * argument of OneLineDiagram.Generate. The call again runs inside one transaction group, which
 * Assimilate merges into a single undo entry.
 */
using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix;

namespace ZallaNix
{
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class cmd_OLD_1_2_GenerateRiser : IExternalCommand
    {
        public static string name = "Generate\nRiser";

        public static string errorName = DMCommand.OneLineErrorName(name);

        /// <summary>
        /// Needs the parameters setup correctly for the electrical devices in the model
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
				DMThread.currentForm = null;
				try
				{
					// When this check returns false, nothing runs and ArmCommand is skipped, yet
					// Execute still returns Succeeded.
					if (DMCommand.CheckProjectDocument(commandData))
					{
						DMAnalytics.ArmCommand(name);

						using (var tg = new TransactionGroup(commandData.Application.ActiveUIDocument.Document, errorName))
						{
							tg.Start();
							OneLineDiagram.Generate(commandData, errorName, false);
							tg.Assimilate();
						}
					}
					
				}
				catch (Exception ex)
				{
					// The report uses errorName rather than name, so it carries the value
					// DMCommand.OneLineErrorName built when the type was loaded.
					DMCommand.HandleException(errorName, commandData.Application.Application, ex);
					return Result.Failed;
				}
				return Result.Succeeded;
			}
        }
    }
}
