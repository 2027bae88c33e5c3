/*
 * Revit command that runs OneLineDiagram.FeederSegmentSwap inside a WorkeshareCaches scope, once
 * both the project-document check and OneLineDiagram.CheckView accept the active document. No
 * transaction group is opened here, so under manual transaction mode any model change must be made
 * in transactions started by the called method.
 */
using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix;

namespace ZallaNix
{
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class cmd_OLD_3_05_FeederSwap : IExternalCommand
    {
        public static string name = "Feeder\nSwap";

        public static string errorName = DMCommand.OneLineErrorName(name);

        /// <summary>
        /// Changes the provider of a circuit: leaving the a circuit base provider
        /// and changing the new provider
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
					// The && short-circuits, so CheckView is reached only for a document that
					// already passed CheckProjectDocument.
					if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
					{
						DMAnalytics.ArmCommand(name);

						using (new DMUtil.WorkeshareCaches())
						{
							OneLineDiagram.FeederSegmentSwap(commandData.Application.ActiveUIDocument, errorName);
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
