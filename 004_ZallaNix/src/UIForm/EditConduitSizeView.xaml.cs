using Autodesk.Revit.DB;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for EditConduitSizeView.xaml
    /// </summary>
    public partial class EditConduitSizeView : Window
    {
        public EditConduitSizeView(EditConduitSizeViewModel _vm)
        {
            InitializeComponent();
            this.vm = _vm;
            // The data context is set before the header assignments below; those read the view
            // model directly and do not go through bindings.
            this.DataContext = vm;

            colArea.Header = vm.AreaHeader;
            colTradeSize.Header = vm.TradeSizeHeader;
            vm.EditRowRequested += OnEditRowRequested;

            // Makes the Revit main window the owner so the dialog stays above it.
            WPFUtil.SetRevitAsOwner(this);
        }

        private EditConduitSizeViewModel vm { get; set; }

        // Open the grid cell editor on the requested row's Size cell.
        private void OnEditRowRequested(ConduitSizeRow row)
        {
            if (row == null)
            {
                // A null row is ignored rather than clearing the current selection or focus.
                return;
            }
            // Dispatch so the row container is realized before BeginEdit.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                gridConduitSizes.SelectedItem = row;
                gridConduitSizes.ScrollIntoView(row);
                // The cell must be current, and the grid focused, before BeginEdit, or the edit
                // would start on whichever cell was current before.
                gridConduitSizes.CurrentCell = new DataGridCellInfo(row, colSize);
                gridConduitSizes.Focus();
                gridConduitSizes.BeginEdit();
            }));
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Commit any in-progress edit before persisting so user edits aren't lost.
            gridConduitSizes.CommitEdit(DataGridEditingUnit.Cell, true);
            // The cell commit runs before the row commit, so the cell's value reaches the row
            // before the row itself is committed.
            gridConduitSizes.CommitEdit(DataGridEditingUnit.Row, true);

            // Unsubscribing stops the view model from holding this closed window through the
            // event.
            vm.EditRowRequested -= OnEditRowRequested;
            WPFUtil.SavePlacement(this, "");
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
        }
}
}
