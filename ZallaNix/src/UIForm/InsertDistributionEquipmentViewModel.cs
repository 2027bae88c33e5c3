using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Drives the panel tree of the insert dialog; the chosen panel goes to the model's ID and
    /// Graphic offers the graphics of that panel's kind.
    /// </summary>
    public class InsertDistributionEquipmentViewModel : PanelTreeListViewModelBase
    {
        readonly InsertDistributionEquipmentModel model;

        public InsertDistributionEquipmentViewModel(InsertDistributionEquipmentModel _model, Document _doc) : base(_doc, false)
        {
            model = _model;
            if (model.ID != null) SelectPanel();
        }

        public InsertDistributionEquipmentGraphicOnlyViewModel Graphic { get; } = new InsertDistributionEquipmentGraphicOnlyViewModel();

        public int ActivePanel
        {
            get { return model.ID == null ? -1 : model.ID.GetIntValue(); }
            set
            {
                model.ID = new ElementId(value);
                SelectPanel();
            }
        }

        void SelectPanel()
        {
            model.SetFamily(doc.GetElement(model.ID) as FamilyInstance);
            Graphic.Init(model, doc);
            RaisePropertyChanged("Graphic");
        }

        /// <summary>Warns, as the other graphic choices do, when the chosen graphic's family is missing.</summary>
        public void CheckIfGraphicExists()
        {
            if (model.OneLineGraphic != null)
                OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(doc, model.OneLineGraphic.File, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
        }
    }
}
