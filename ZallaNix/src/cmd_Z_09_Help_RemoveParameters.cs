/*
 * Removes the add-in's shared parameters from the active document through
 * DMParameters.RemoveSharedParameters. When that call returns true, it also passes the document to
 * DMLicense.RemoveDocument. If no document is open, dereferencing ActiveUIDocument throws, and the
 * catch returns Result.Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace ZallaNix
{
  [Transaction(TransactionMode.Manual)]
  public class cmd_Z_09_Help_RemoveParameters : IExternalCommand
  {
    public static string name = "Remove Parameters";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
      using (DMAnalytics.BeginCommand())
      {
        DMThread.currentForm = null;

        try
        {
          DMAnalytics.ArmCommand(name);

          using (var cache = new DMUtil.WorkeshareCaches())
          {
            // DMLicense.RemoveDocument runs only on a true result, so a removal that returns false
            // leaves the license state as it was.
            if (DMParameters.RemoveSharedParameters(commandData.Application.ActiveUIDocument.Document, name))
            {
              DMLicense.RemoveDocument(commandData.Application.ActiveUIDocument.Document);
            }
          }
        }
        catch (Exception ex)
        {
          DMCommand.HandleException(name, commandData.Application.Application, ex);
          return Result.Failed;
        }

        return Result.Succeeded;
      }
    }
  }
}
