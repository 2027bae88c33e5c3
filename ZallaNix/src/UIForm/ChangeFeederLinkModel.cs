/*
 * Holds one Revit element id, which stays null until a caller assigns one.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
namespace ZallaNix.UIForm
{
    public class ChangeFeederLinkModel
    {
        public ChangeFeederLinkModel()
        {
            ID = null;
        }

        public ElementId ID { get; set; }
    }
}
