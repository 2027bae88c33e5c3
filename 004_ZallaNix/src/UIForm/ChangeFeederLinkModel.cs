/*
 * Holds the selected element id, which stays null until something is chosen.
 */
using Autodesk.Revit.DB;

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
