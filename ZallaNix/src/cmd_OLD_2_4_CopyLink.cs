/*
 * Runs the copy-and-link command. It checks the active document and view, then calls
 * OneLineDiagram.Copy with CopyType.Link inside a DMUtil.WorkeshareCaches scope. If a check fails,
 * nothing is armed or copied, but Result.Succeeded is still returned. Exceptions are reported
 * under the single-line errorName and return Result.Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace ZallaNix
{
  [Transaction(TransactionMode.Manual)]
  public class cmd_OLD_2_4_CopyLink : IExternalCommand
  {
    public static string name = "Copy\nLink"; 
    public static string namePulldown = "Copy and Link";
    public static string errorName = DMCommand.OneLineErrorName(name);

    public Result Execute(ExternalCommandData commandData,
                          ref string message,
                          ElementSet elements)
    {
      using (DMAnalytics.BeginCommand())
      {
        DMThread.currentForm = null;

        try
        {
          // && short-circuits, so OneLineDiagram.CheckView runs only after the project-document
          // check passes, and it receives the active UIDocument's Document.
          if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
          {
            DMAnalytics.ArmCommand(name);

            using (new DMUtil.WorkeshareCaches())
            {
              OneLineDiagram.Copy(OneLineDiagram.CopyType.Link, commandData.Application, errorName);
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
