/*
 * Revit command that opens OneLineDiagram.Caches, DMUtil.WorkeshareCaches and a transaction group,
 * then hands control to OneLineDiagram.Edit. The caches live exactly as long as the edit, and the
 * group merges the transactions Edit commits into one undo step.
 */
using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class cmd_OLD_1_3_Edit : IExternalCommand
    {
        public static string name = "Edit";

        public static string errorName = DMCommand.OneLineErrorName(name);

        /// <summary>
        /// Allows the user to select objects in the device circuiting pairs
        /// 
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
					if (DMCommand.CheckProjectDocument(commandData))
					{
						DMAnalytics.ArmCommand(name);

						// Stacked using blocks dispose in reverse order: the transaction group is
						// assimilated or rolled back first, then WorkeshareCaches, then Caches, so
						// both caches stay available until the group is finished.
						using (new OneLineDiagram.Caches())
						using (new DMUtil.WorkeshareCaches())
						using (var tg = new TransactionGroup(commandData.Application.ActiveUIDocument.Document, errorName))
						{
							tg.Start();

							OneLineDiagram.Edit(commandData, errorName);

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
