/*
 * Passes the document and the list of panel ids to PanelEditViewModel.PanelEditCommandFromOther,
 * which does the panel editing itself.
 */
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using ZallaNix.UIForm;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        public static void PanelEditImpl(UIDocument uidoc, System.Collections.Generic.List<int> panel_id_list)
        {
            PanelEditViewModel.PanelEditCommandFromOther(uidoc, panel_id_list);
        }
    }
}
