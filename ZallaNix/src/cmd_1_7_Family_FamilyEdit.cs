/*
 * Revit external command for family documents that opens the family editing dialog inside one
 * transaction group, after a licence check and a chain of gates. The gates run in order: detail
 * component families are refused, family configuration must succeed, the family must pass the
 * single-matching-type check, and it must have valid types. UpdateSLDFamilies runs before the
 * dialog is built as model, view model and view. Changes made while the dialog is open are then
 * assimilated into one undo step.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;
using System;

namespace ZallaNix {
  [Transaction(TransactionMode.Manual)]
  public class cmd_1_7_Family_FamilyEdit:IExternalCommand {
    public static string name = "Family\nEdit";
    public Result Execute(ExternalCommandData commandData,
      ref string message,
      ElementSet elements) {

      using (DMAnalytics.BeginCommand()) {
        DMThread.currentForm = null;

        try {
          // If the document is not a family or the licence check fails, nothing happens and the
          // command still returns Succeeded.
          if (commandData.Application.ActiveUIDocument.Document.IsFamilyDocument &&
            DMLicense.CheckJustLicense(false, commandData.Application.ActiveUIDocument, Main.releaseDate)) {
            DMAnalytics.ArmCommand(name);
            // This command isn't to edit an OLMFamily of a PDG Detail Familty.  You can do that.
            if (commandData.Application.ActiveUIDocument.Document.OwnerFamily.FamilyCategory.Id.GetIntValue() ==
              BuiltInCategory.OST_DetailComponents.GetIntValue()
              ) {
              DMUtil.MessageBox("This command does not work in detail item families.\n\nYou most " +
                "likely are trying to run this command on a single-line diagram graphic family. Make " +
                "those changes using standard Revit functions.\n\nUse this command in the model " +
                "family instead.");
              return Result.Failed;
            }
            if (!Main.ConfigureFamilyDuringCommand(commandData.Application.ActiveUIDocument.Document)) {
              return Result.Failed;
            }

            if (!EditFamilyShared.EnsureFamilyNotSingleMatchingType(commandData.Application.ActiveUIDocument.Document)) {
              // This gate returns Cancelled rather than Failed, unlike the other gates.
              return Result.Cancelled;
            }

            if (!ZallaNix.UIForm.EditFamilyModel.
              HasValidTypes(commandData.Application.ActiveUIDocument.Document)) {
              DMUtil.MessageBox("This family does not have any types. The \"" + DMUtil.RemoveLinebreaks(name) +
              "\" command requires types to function properly.\n\n" +
              "Use the Revit \"Create->Properties->Family Types\" command to add types to this family.");
              return Result.Failed;
            }

            using (TransactionGroup t = new TransactionGroup(
              commandData.Application.ActiveUIDocument.Document, DMUtil.RemoveLinebreaks(name))) {
              using (new DMUtil.WorkeshareCaches()) {
                t.Start();

                ZallaNix.UIForm.EditFamilyModel.UpdateSLDFamilies(
                  commandData.Application.ActiveUIDocument.Document);

                ZallaNix.UIForm.EditFamilyModel m =
                  new UIForm.EditFamilyModel(
                  commandData.Application.ActiveUIDocument.Document);

                UIForm.EditFamilyViewModel vm = new UIForm.EditFamilyViewModel(m);

                UIForm.EditFamilyView v = new UIForm.EditFamilyView(vm);

                // ShowDialog blocks until the dialog closes. Assimilate then runs whatever the
                // dialog's result was.
                v.ShowDialog();

                t.Assimilate();
              }
            }
          }
        } catch (Exception e) {
          DMCommand.HandleException(name, commandData.Application.Application, e);
          return Result.Failed;
        }

        return Result.Succeeded;
      }
    }
  }
}
