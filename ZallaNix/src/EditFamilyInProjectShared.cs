using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    /// <summary>
    /// Family Edit run from a project: the family of the selected (or picked) device is opened
    /// for editing, configured and shown in the family editor, then loaded back into the project.
    /// </summary>
    public static class EditFamilyInProjectShared
    {
        public static void FamilyEditInProjectCommand(ExternalCommandData commandData, string name)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            FamilyInstance fi = DMUtil.SelectFamilyInstance("Select the device whose family to edit:", uidoc, true, out bool bUnselected);
            if (fi == null)
                return;
            Family family = fi.Symbol.Family;
            Document famDoc = doc.EditFamily(family);
            try
            {
                // The same checks as Family Edit in a family document.
                if (!Main.ConfigureFamilyDuringCommand(famDoc) || !Utilities.Shared.EditFamilyShared.EnsureFamilyNotSingleMatchingType(famDoc))
                    return;
                if (!UIForm.EditFamilyModel.HasValidTypes(famDoc))
                {
                    DMUtil.MessageBox("The family \"" + family.Name + "\" does not have any types. The \"" + DMUtil.RemoveLinebreaks(name) +
                        "\" command requires types to function properly.");
                    return;
                }
                using (TransactionGroup t = new TransactionGroup(famDoc, DMUtil.RemoveLinebreaks(name)))
                {
                    t.Start();
                    UIForm.EditFamilyModel.UpdateSLDFamilies(famDoc);
                    new UIForm.EditFamilyView(new UIForm.EditFamilyViewModel(new UIForm.EditFamilyModel(famDoc))).ShowDialog();
                    t.Assimilate();
                }
                // The family data reaches the project only when the family is loaded back.
                famDoc.LoadFamily(doc, new DMFamilyLoadOptions());
            }
            finally
            {
                famDoc.Close(false);
            }
        }
    }
}
