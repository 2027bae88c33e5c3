/*
 * Code-behind for a dialog bound to an InsertDistributionEquipmentViewModel. It saves the
 * placement of the window, its main grid, the tree panel and the graphic grid when closing, and
 * loads them again on open. OK, a double-click in the list or tree, and "select from model" all
 * close the dialog with DialogResult true, while Cancel closes it without setting DialogResult.
 * SelectFromModel tells the caller which of these paths was taken.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for InsertDistributionEquipment.xaml
    /// </summary>
    public partial class InsertDistributionEquipment : Window
    {
        /// <summary>
        /// Set to true only by the select-from-model button, before the dialog closes.
        /// </summary>
        public bool SelectFromModel { get; set; }
        public InsertDistributionEquipment(InsertDistributionEquipmentViewModel vm)
        {
            InitializeComponent();

            SelectFromModel = false;
            DataContext = vm;

            // Makes the Revit main window the owner of this dialog through WPFUtil.
            WPFUtil.SetRevitAsOwner(this);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, "");
            WPFUtil.SavePlacement(mainGrid, "");
            treePanelList.SavePlacement();
            WPFUtil.SavePlacement(GraphicGrid, "");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WPFUtil.LoadPlacement(mainGrid, "");
            treePanelList.LoadPlacement();
            WPFUtil.LoadPlacement(GraphicGrid, "");

            object model = DataContext;
            if(model is InsertDistributionEquipmentViewModel vm)
            {
                // Queued at ApplicationIdle priority, so CheckIfGraphicExists runs only after
                // loading and the queued layout work have finished.
                this.Dispatcher.BeginInvoke(new Action(() => 
                {
                    vm.CheckIfGraphicExists();
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// The window's own placement is loaded here, before it is shown. The inner grids and the
        /// tree panel are restored later, in Window_Loaded.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
            treePanelList.Focus();
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            OnOk();
        }

        private void Button_SelectFromModel(object sender, RoutedEventArgs e)
        {
            // The flag must be set before OnOk closes the window so that the caller sees it after
            // ShowDialog returns.
            SelectFromModel = true;
            OnOk();
        }

        private void OnOk()
        {
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// DialogResult is left unset, so ShowDialog returns false.
        /// </summary>
        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ListBoxDM_MouseDoubleClickList(object sender, MouseButtonEventArgs e)
        {
            OnOk();
        }

        private void TreeList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OnOk();
        }

        private void treePanelList_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
