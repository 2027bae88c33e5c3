using ZallaNix.UIForm.Custom;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ZallaNix.UIForm {
    public partial class EditConduitSizeView : Window {
        public EditConduitSizeView(EditConduitSizeViewModel _vm) {
            InitializeComponent();

            vm = _vm;
            this.DataContext = vm;

            colArea.Header = vm.AreaHeader;
            colTradeSize.Header = vm.TradeSizeHeader;

            vm.EditRowRequested += OnEditRowRequested;

            // The dialog gets Revit's main window as its owner.
            WPFUtil.SetRevitAsOwner(this);
        }

        private EditConduitSizeViewModel vm { get; set; }

        // The add-row affordance (New Size -> Standard dialog) has no anchor inside the grid, so the
        // VM signals the new row here instead. The work is queued on the dispatcher so the row can
        // materialize in the grid before we focus and open the editor.
        private void OnEditRowRequested(ConduitSizeRow row) {
            // A null row means there is nothing to select or edit.
            if (row == null)
                return;

            // Selecting the row before scrolling it into view means the edit targets a realized
            // row. The CurrentCell chooses the Size column for the editor.
            this.Dispatcher.BeginInvoke(new Action(() => {
                gridConduitSizes.SelectedItem = row;
                gridConduitSizes.ScrollIntoView(row);
                // Focus the grid first: BeginEdit silently no-ops unless the grid itself has
                // keyboard focus.
                gridConduitSizes.CurrentCell = new DataGridCellInfo(row, colSize);
                gridConduitSizes.Focus();
                gridConduitSizes.BeginEdit();
            }));
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            // Force-commit any open cell/row edit so the typed value lands in the row before the
            // dialog unbinds its VM.
            gridConduitSizes.CommitEdit(DataGridEditingUnit.Cell, true);
            gridConduitSizes.CommitEdit(DataGridEditingUnit.Row, true);

            // The handler is removed so the VM, which can outlive the dialog, does not keep this
            // window alive.
            vm.EditRowRequested -= OnEditRowRequested;
            WPFUtil.SavePlacement(this);
        }

        private void Window_SourceInitialized(object sender, EventArgs e) {
            // Saved placement is restored at SourceInitialized, which is before the window is
            // first shown.
            WPFUtil.LoadPlacement(this);
        }
    }
}
