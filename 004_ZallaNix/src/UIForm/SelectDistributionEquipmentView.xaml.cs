/*
 * Shows a modal window for picking a distribution equipment element from a panel tree, storing the
 * choice as an ElementId in the model. The view model's OK command calls CloseAction, which the
 * window wires to set DialogResult true and close, unless the caller supplied its own action
 * first; a double-click on the tree ends the dialog the same way. Window and tree placement are
 * loaded when the window's source initializes and saved on closing.
 */
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for SelectDistributionEquipment.xaml
    /// </summary>
    public partial class SelectDistributionEquipmentView : Window
    {
        public SelectDistributionEquipmentView(SelectDistributionEquipmentViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
            // A CloseAction set by the caller before this point is kept, so the OK command then
            // runs that action instead of closing this window.
            if (vm.CloseAction == null)
            {
                vm.CloseAction = new Action(() => OnOkay());
            }
            
            WPFUtil.SetRevitAsOwner(this);
        }
        private void OnOkay()
        {
            DialogResult = true;
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, "");
            treePanelList.SavePlacement();
        }
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
            treePanelList.LoadPlacement();
        }

        private void TreeList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OnOkay();
        }

    }

    public class SelectDistributionEquipmentModel : System.ComponentModel.INotifyPropertyChanged
    {
        public ElementId ID { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string property)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(property));
            }
        }
    }

    public class SelectDistributionEquipmentViewModel : PanelTreeListViewModelBase
    {
        private RelayCommand m_okCommand;
        public SelectDistributionEquipmentModel Model = new SelectDistributionEquipmentModel();
        public String DialogTitle { get; set; } = "Select Distribution Equipment";

        public SelectDistributionEquipmentViewModel(SelectDistributionEquipmentModel _m, Document _doc) : base(_doc, true)
        {
            this.Model = _m;
            this.m_okCommand = new RelayCommand(new Action<object>(Okay));
        }
        /// <summary>
        /// Exposes the model's id as an integer for binding, with -1 meaning no model or no id;
        /// setting it replaces Model.ID with a new ElementId built from the number.
        /// </summary>
        public int ActivePanel
        {
            get
            {
                if (Model != null && Model.ID != null)
                {
                    return Model.ID.GetIntValue();
                }
                else
                    return -1;
            }
            set
            {
                if (Model != null)
                {
                    Model.ID = new ElementId(value);
                }
            }
        }


        public Action CloseAction { get; set; }

        public System.Windows.Input.ICommand OK_Click
        {
            get
            {
                return m_okCommand;
            }
        }

        public void Okay(object ojb)
        {
            // CloseAction must be set before the command runs; constructing the window ensures
            // that.
            CloseAction();
        }

    }

}
