/*
 * View model for the distribution equipment dialog. On top of the shared panel tree base, it adds
 * an OK command and an integer ActivePanel mapped onto the model's ElementId. The OK command only
 * calls CloseAction, which the view supplies unless the caller already has.
 */
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using System;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public class SelectDistributionEquipmentViewModel : PanelTreeListViewModelBase
    {
        RelayCommand m_okCommand;
        public SelectDistributionEquipmentModel Model = new SelectDistributionEquipmentModel();
        
        public string DialogTitle { get; set; } = "Select Distribution Equipment";
        
        public SelectDistributionEquipmentViewModel(SelectDistributionEquipmentModel _m, Autodesk.Revit.DB.Document _doc) : base(_doc, true)
        {
            Model = _m;
            m_okCommand = new RelayCommand(Okay);
        }

        public int ActivePanel
        {
            get
            {
                // Returns -1 when there is no model or no ID yet, so no panel reads as active.
                if (Model != null && Model.ID != null)
                {
                    return Model.ID.GetIntValue();
                }
                return -1;
            }
            set
            {
                if (Model != null)
                {
                    Model.ID = new Autodesk.Revit.DB.ElementId(value);
                }
            }
        }

        public Action CloseAction { get; set; }

        public ICommand OK_Click
        {
            get
            {
                return m_okCommand;
            }
        }

        public void Okay(object ojb)
        {
            // CloseAction must be assigned before the command runs; the view's constructor does
            // this.
            CloseAction();
        }
    }
}
