/*
 * Code-behind of a modal window that reports its outcome through DialogResult plus two flags,
 * RemoveLink and SelectFromModel, which the caller reads after ShowDialog returns. OK,
 * remove-link, select-from-model and a double-click on either list all end with DialogResult true;
 * Cancel closes without setting it. The layout of the window, the main grid and the tree list is
 * restored when the window opens and saved when it closes.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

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
            DataContext = vm;
        }

        public bool SelectFromModel { get; set; }

        void Button_OK_Click(Object sender, RoutedEventArgs e)
        {
            DoOK();
        }

        public bool RemoveLink { get; set; }

        /// <summary>
        /// Both flags start false in the constructor, and each button turns on only its own flag
        /// before closing.
        /// </summary>
        void Button_RemoveLink(Object sender, RoutedEventArgs e)
        {
            RemoveLink = true;
            DoOK();
        }

        void Button_SelectFromModel(Object sender, RoutedEventArgs e)
        {
            SelectFromModel = true;
            DoOK();
        }

        private void DoOK()
        {
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Leaves DialogResult unset, so ShowDialog returns false and both flags stay false.
        /// </summary>
        void Button_Cancel_Click(Object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, "");
            treePanelList.SavePlacement();
            WPFUtil.SavePlacement(MainGrid, "");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            treePanelList.LoadPlacement();
            WPFUtil.LoadPlacement(MainGrid, "");
        }

        /// <summary>
        /// Restores the window's placement at source initialization and gives the circuit grid its
        /// initial focus; the tree and grid layout are restored later, in Window_Loaded.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
            circuitGrid.Focus();
        }

        private void TreeList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DoOK();
        }

        private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
