/*
 * Code-behind for a dialog that picks a circuit. It binds the given view model as DataContext,
 * restores the window placement on source initialization and saves it on closing. OK or a grid
 * double-click closes the dialog with DialogResult true.
 */
using System;
using System.Windows;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for InsertCircuit.xaml
    /// </summary>
    public partial class InsertCircuit : Window
    {
        public InsertCircuit(InsertCircuitViewModel vm)
        {
            InitializeComponent();
            WPFUtil.SetRevitAsOwner(this);
            DataContext = vm;
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, forceVisible: true);
        }

        /// <summary>
        /// True only when the bound view model's Model has a Circuit, so a double-click with
        /// nothing chosen leaves the dialog open.
        /// </summary>
        private bool HasSelectedCircuit => (DataContext as InsertCircuitViewModel)?.Model?.Circuit != null;

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void DataGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!HasSelectedCircuit)
                return;

            DialogResult = true;
            Close();
        }
    }
}
