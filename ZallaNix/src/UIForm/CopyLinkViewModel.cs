using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.UIForm
{
    /// <summary>Drives the panel tree of the link dialog; the chosen panel goes to the model's ID.</summary>
    public class CopyLinkViewModel : PanelTreeListViewModelBase
    {
        readonly CopyLinkModel model;

        public CopyLinkViewModel(CopyLinkModel _model, Document _doc) : base(_doc, false)
        {
            model = _model;
        }

        public bool IsRemoveLinkVisible { get; set; }

        public int ActivePanel
        {
            get { return model.ID == null ? -1 : model.ID.GetIntValue(); }
            set { model.ID = new ElementId(value); }
        }
    }
}
