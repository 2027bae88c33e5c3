using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using System.Windows;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for ChangeFeederLink.xaml
    /// </summary>
    public partial class ChangeFeederLink : Window
    {
        public ChangeFeederLink(ChangeFeederLinkViewModel vm)
        {
            InitializeComponent();
            SelectFromModel = false;
            RemoveLink = false;
            this.DataContext = vm;
        }

        /// <summary>
        /// The caller reads SelectFromModel and RemoveLink after the dialog closes to tell which
        /// button ended it; each stays false unless that button was clicked.
        /// </summary>
        public bool SelectFromModel { get; set; }
        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            DoOK();
        }

        public bool RemoveLink { get; set; }

        private void Button_RemoveLink(object sender, RoutedEventArgs e)
        {
            RemoveLink = true;
            DoOK();
        }

        private void Button_SelectFromModel(object sender, RoutedEventArgs e)
        {
            SelectFromModel = true;
            DoOK();
        }

        /// <summary>
        /// Setting DialogResult closes a window opened with ShowDialog; Close is still called
        /// afterwards.
        /// </summary>
        private void DoOK()
        {
            DialogResult = true;
            Close();
        }
        /// <summary>
        /// handler for cancel button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult is not set here, so ShowDialog returns false.
            Close();
        }
        /// <summary>
        /// handler for window closing
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Saves the window, tree and grid placement so the next open uses the same layout.
            WPFUtil.SavePlacement(this);
            treePanelList.SavePlacement();
            WPFUtil.SavePlacement(MainGrid);
        }
        /// <summary>
        /// handler for window loaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            treePanelList.LoadPlacement();
            WPFUtil.LoadPlacement(MainGrid);
        }
        /// <summary>
        /// handler for window source initialized
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_SourceInitialized(object sender, System.EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true); //must put the "true" here, just after WPFUtil.LoadPlacement(Window). Not inside WPFUtil.LoadPlacement
            circuitGrid.Focus();
        }
        private void TreeList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DoOK();
        }

        private void DataGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
