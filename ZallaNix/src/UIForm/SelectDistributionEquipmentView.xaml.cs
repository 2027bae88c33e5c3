/*
 * Dialog for picking distribution equipment from a panel tree bound to the given view model. The
 * OK command and a double-click on the tree both close it with DialogResult true. The placements
 * of the window and the tree are restored when the native window is created and saved on closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.ComponentModel;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for SelectDistributionEquipmentView.xaml
    /// </summary>
    public partial class SelectDistributionEquipmentView : Window
    {
        public SelectDistributionEquipmentView(SelectDistributionEquipmentViewModel vm)
        {
            InitializeComponent();
            this.DataContext = vm;
            // An action the caller already set is kept; otherwise the view model's OK command
            // closes this dialog.
            if (vm.CloseAction == null)
            {
                vm.CloseAction = () => this.OnOkay();
            }
            WPFUtil.SetRevitAsOwner(this);
        }

        private void OnOkay()
        {
            this.DialogResult = true;
            this.Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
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
}
