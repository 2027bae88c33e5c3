using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix;

namespace ZallaNix
{
    /// <summary>
    /// Manual mode: Highlight opens a transaction itself if it needs one.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class cmd_OLD_4_5_HighlightDevice : IExternalCommand
    {
        public static string name = "Highlight\nDevice";

        public static string errorName = DMCommand.OneLineErrorName(name);

        /// <summary>
        /// Use to highlight a one-line's corresponding physical device in the model
        /// or an electrical device selected from the model from the One-Line
        /// "must be One-Line's partner is found" unlike the other commands where
        /// connected transactions can be made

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
					// There is no one-line view check, so highlighting can start from a model view
					// as well as from the one-line view.
					if (DMCommand.CheckProjectDocument(commandData))
					{
						DMAnalytics.ArmCommand(name);

						// The cache lives only for the highlight call and is disposed on success
						// or on exception.
						using (var wsCaches = new DMUtil.WorkeshareCaches())
						{
							// This receives the active UI document, which holds the selection and
							// view that highlighting works with.
							OneLineDiagram.Highlight(commandData.Application.ActiveUIDocument, errorName);
						}
					}
					
				}
				catch (Exception ex)
				{
					// Every exception is reported under this command's error name and the command
					// returns Failed.
					DMCommand.HandleException(errorName, commandData.Application.Application, ex);
					return Result.Failed;
				}
				return Result.Succeeded;
			}          
        } 
    }
}
