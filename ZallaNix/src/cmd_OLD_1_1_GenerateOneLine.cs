/*
 * Revit external command that, once DMCommand.CheckProjectDocument accepts the active document,
 * runs OneLineDiagram.Generate with true as its last argument inside one transaction group, so its
 * edits become a single undo step. The analytics scope, error reporting through
 * DMCommand.HandleException and the Failed or Succeeded result wrap the whole run.
 */
using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using ZallaNix;

namespace ZallaNix
{
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class cmd_OLD_1_1_GenerateOneLine : IExternalCommand
    {
        public static string name = "Generate\nOne-Line";

        public static string errorName = DMCommand.OneLineErrorName(name);

        /// <summary>
        /// Generates the One-Line after the electrical device in the model have
        /// the appropriate parameters setup for the one-line
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
			using (DMAnalytics.BeginCommand())
			{
				DMThread.currentForm = null;
				try
				{
					if (DMCommand.CheckProjectDocument(commandData))
					{
						DMAnalytics.ArmCommand(name);

						// If Generate throws, the group is disposed without Assimilate being
						// reached, and Revit rolls back everything done inside it.
						using (var tg = new TransactionGroup(commandData.Application.ActiveUIDocument.Document, errorName))
						{
							tg.Start();
							OneLineDiagram.Generate(commandData, errorName, true);
							tg.Assimilate();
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
