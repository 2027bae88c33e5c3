using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
    /// <summary>The model equipment a single-line item is linked to; a null ID means none is chosen.</summary>
    public class CopyLinkModel
    {
        public CopyLinkModel(Document doc)
        {
            ID = null;
        }

        public ElementId ID { get; set; }
    }
}
