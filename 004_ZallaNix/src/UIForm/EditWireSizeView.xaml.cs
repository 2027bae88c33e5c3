/*
 * Code-behind for a window that binds to the view model, takes two column headers from it and
 * answers its row edit requests. An answer selects the row, scrolls to it, focuses the size column
 * and starts editing it. On close it commits pending edits, detaches the handler and saves the
 * window placement, which is restored when the window source is initialized.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm
{
    public partial class EditWireSizeView : Window
    {
        public EditWireSizeView(EditWireSizeViewModel _vm)
        {
            InitializeComponent();

            vm = _vm;
            DataContext = vm;

            colArea.Header              = vm.AreaHeader;
            colAreaConductor.Header     = vm.AreaConductorHeader;

            vm.EditRowRequested += OnEditRowRequested;
            WPFUtil.SetRevitAsOwner(this);
        }

        private EditWireSizeViewModel vm { get; set; }

        private void OnEditRowRequested(WireSizeRow row)
        {
            if (row == null) return;
            // Queued rather than run at once, so it runs after the dispatcher's current work has
            // finished.
            Dispatcher.BeginInvoke(() =>
            {
                gridWireSizes.SelectedItem  = row;
                gridWireSizes.ScrollIntoView(row);
                gridWireSizes.CurrentCell   = new DataGridCellInfo(row, colSize);
                gridWireSizes.Focus();
                gridWireSizes.BeginEdit();
            });
        }
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The cell is committed before the row, so text still being typed reaches the row
            // before the window closes.
            gridWireSizes.CommitEdit(DataGridEditingUnit.Cell, true);
            gridWireSizes.CommitEdit(DataGridEditingUnit.Row, true);

            // Detaching stops the view model from keeping the closed window reachable through its
            // event.
            vm.EditRowRequested -= OnEditRowRequested;
            WPFUtil.SavePlacement(this, "");
        }
        private void Window_SourceInitialized(object sender, System.EventArgs e) { WPFUtil.LoadPlacement(this, "", true); }
    }
}
