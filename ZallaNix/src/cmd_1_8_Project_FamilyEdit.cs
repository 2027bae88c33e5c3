/*
 * Revit external command that, after the project check, hands family editing in a project to
 * EditFamilyInProjectShared. The pulldown title is used for analytics and error reporting. The
 * shared code receives the short name with its line break.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Shared;
using System;

namespace ZallaNix {
  [Transaction(TransactionMode.Manual)]
  public class cmd_1_8_Project_FamilyEdit:IExternalCommand {
    public static string name = "Family\nEdit";
    public static string namePulldown = "Family Edit in Project";
    public Result Execute(ExternalCommandData commandData,
      ref string message,
      ElementSet elements) {

      using (DMAnalytics.BeginCommand()) {
        DMThread.currentForm = null;

        try {
          if (DMCommand.CheckProjectDocument(commandData)) {
            DMAnalytics.ArmCommand(namePulldown);
            EditFamilyInProjectShared.FamilyEditInProjectCommand(commandData, name);
          }
        } catch (Exception e) {
          DMCommand.HandleException(namePulldown, commandData.Application.Application, e);
          return Result.Failed;
        }

        return Result.Succeeded;
      }
    }
  }
}
