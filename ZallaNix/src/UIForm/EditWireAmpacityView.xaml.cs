/*
 * A WPF window for editing wire ampacity and sizing-option rows, bound to the view model passed
 * into its constructor. The view model raises requests to focus a row, and the window answers by
 * selecting that row and scrolling it into view in the matching grid. On close, the window commits
 * any unfinished grid edits, detaches from the view model's events and saves its placement. It
 * restores that placement once its native handle exists.
 */
using Autodesk.Revit.DB;
using ZallaNix.UIForm.Custom;
using System;
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;


namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for WireAmpacityView.xaml
    /// </summary>
    public partial class EditWireAmpacityView : Window
    {
        public EditWireAmpacityView(EditWireAmpacityViewModel _vm)
        {
            InitializeComponent();
            vm = _vm;
            this.DataContext = vm;
            vm.EditRowRequested += OnEditRowRequested;
            vm.SizingOptionRowRequested += OnSizingOptionRowRequested;
            WPFUtil.SetRevitAsOwner(this);
        }
        EditWireAmpacityViewModel vm { get; set; }
        private void OnEditRowRequested(WireAmpacityRow row)
        {
            if (row == null) return;

            // The selection is queued on the dispatcher instead of being applied while the view
            // model's event is still being raised.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                gridAmpacities.SelectedItem = row;
                gridAmpacities.ScrollIntoView(row);
            }));
        }
        private void OnSizingOptionRowRequested(SizingOptionRow row)
        {
            if (row == null) return;

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                gridSizingOptions.SelectedItem = row;
                gridSizingOptions.ScrollIntoView(row);
            }));
        }
        private void   Window_Closing(object sender, CancelEventArgs e)
        {
            // Commit any in-progress edits
            gridSizingOptions.CommitEdit(DataGridEditingUnit.Cell, true);
            gridSizingOptions.CommitEdit(DataGridEditingUnit.Row, true);
            gridAmpacities.CommitEdit(DataGridEditingUnit.Cell, true);
            gridAmpacities.CommitEdit(DataGridEditingUnit.Row, true);
            // Detaching these handlers keeps the view model from holding references to this closed
            // window.
            vm.EditRowRequested -= OnEditRowRequested;
            vm.SizingOptionRowRequested -= OnSizingOptionRowRequested;
            this.SavePlacement();
        }

        /// <summary>
        /// SourceInitialized is the first point where the window has a native handle, which
        /// LoadPlacement needs to apply the saved placement.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            this.LoadPlacement();
        }
    }
}
