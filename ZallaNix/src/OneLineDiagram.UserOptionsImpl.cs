/*
 * Shows the user options dialog over a new model and saves the options only when ShowDialog
 * returns true.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Events;
using ZallaNix.Utilities;
using ZallaNix.UIForm;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        private static void RunUserOptionsImpl()
        {
            UserOptionsModel m = new UserOptionsModel();
            UserOptionsViewModel vm = new UserOptionsViewModel(m);
            UserOptionsView w = new UserOptionsView(vm);

            if (w.ShowDialog() == true)
                m.Save();
        }
    }
}
