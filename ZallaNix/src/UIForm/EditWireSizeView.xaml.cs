using ZallaNix.UIForm.Custom;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for WireSize.xaml
    /// </summary>
    public partial class EditWireSizeView : Window
    {
        public EditWireSizeView(EditWireSizeViewModel _vm)
        {
            InitializeComponent();
            vm = _vm;
            this.DataContext = vm;

            // Set the column headers from the view model's
            // AreaHeader / AreaConductorHeader strings.
            colArea.Header = vm.AreaHeader;
            colAreaConductor.Header = vm.AreaConductorHeader;

            // Subscribe for row selection + edit-mode requests.
            // The handler hops onto the WPF dispatcher so it runs
            // after the grid has materialized the row.
            vm.EditRowRequested += OnEditRowRequested;

            // Owner is set after the handlers and headers are ready, so the window opens in front
            // of Revit.
            WPFUtil.SetRevitAsOwner(this);
        }
        private EditWireSizeViewModel vm { get; set; }

        private void OnEditRowRequested(WireSizeRow row)
        {
            if (row == null) return;
            // Post BeginEdit to the dispatcher queue so the new row's
            // DataGridRow has finished materializing by the time the
            // edit fires.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                gridWireSizes.SelectedItem = row;
                gridWireSizes.ScrollIntoView(row);
                // Editing starts in the Size column so a newly added row can be named straight
                // away.
                gridWireSizes.CurrentCell = new DataGridCellInfo(row, colSize);
                gridWireSizes.Focus();
                gridWireSizes.BeginEdit();
            }));
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cell then row commits push any pending edit into the view model before the window
            // closes.
            gridWireSizes.CommitEdit(DataGridEditingUnit.Cell, true);
            gridWireSizes.CommitEdit(DataGridEditingUnit.Row, true);
            // Unsubscribe so the view model, which may outlive the window, no longer holds it or
            // posts edits to a closed grid.
            vm.EditRowRequested -= OnEditRowRequested;
            WPFUtil.SavePlacement(this, "");
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
        }
    }
}
