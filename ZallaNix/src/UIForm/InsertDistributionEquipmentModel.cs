using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// The equipment chosen for the riser diagram (ID) and the graphic and type to show it with;
    /// choosing equipment presets its default graphic.
    /// </summary>
    public class InsertDistributionEquipmentModel : InsertDistributionEquipmentGraphicOnlyModel
    {
        public InsertDistributionEquipmentModel(Document doc)
            : base(doc, OneLineDiagram.EquipmentGraphics.Group.GroupType.OTHER)
        {
        }

        public ElementId ID { get; set; }
    }
}
