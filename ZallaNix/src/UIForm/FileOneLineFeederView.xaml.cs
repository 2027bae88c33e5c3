/*
 * Code-behind for a Revit-owned WPF dialog that edits feeder graphics for a single-line diagram,
 * with its view model as DataContext. The view model asks for focus on the group grid or the
 * graphics grid through two events, which the window subscribes to when built and unsubscribes
 * from when it closes. On close, unsaved changes prompt a discard confirmation unless the dialog
 * was accepted or cancelled, and window and grid placement are saved and reloaded under an empty
 * key. Cell handlers open combo boxes on load, check a family when a file name is committed, and
 * make a Type cell edit on a second click.
 */
using Autodesk.Revit.UI;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Document = Autodesk.Revit.DB.Document;
using DataGridCell = System.Windows.Controls.DataGridCell;
using TextBox = System.Windows.Controls.TextBox;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for FileOneLineFeederView.xaml
    /// </summary>
    public partial class FileOneLineFeederView : Window
    {
        /// <summary>
        /// Set by the Cancel button so Window_Closing skips the discard-changes prompt.
        /// </summary>
        bool _cancelPressed;
        public FileOneLineFeederView(UIDocument uidoc)
        {
            InitializeComponent();
            FileOneLineFeederViewModel oneLineFeederVm = new FileOneLineFeederViewModel(uidoc.Document);
            if (oneLineFeederVm != null)
            {
                // These handlers are removed again in Window_Closing.
                oneLineFeederVm.RequestFocusOnGroupGrid += FocusOnGroupGrid;
                oneLineFeederVm.RequestFocusOnGraphicGrid += FocusOnGraphicGrid;
            }
            DataContext = oneLineFeederVm;

            FocusOnGroupGrid();

            WPFUtil.SetRevitAsOwner(this);
        }

        private void FocusOnGroupGrid()
        {
            groupGrid.Focus();
        }
        private void FocusOnGraphicGrid()
        {
            graphicsGrid.Focus();
        }
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            _cancelPressed = WPFUtil.IsCancelButtonPress();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            bool cancelClose = false;
            // The prompt only appears when the dialog was not accepted, Cancel was not pressed and
            // the view model reports changes.
            if (DialogResult != true && !_cancelPressed)
            {
                FileOneLineFeederViewModel vm = DataContext as FileOneLineFeederViewModel;

                if (vm != null && vm.HasChanges)
                {
                    // If the user declines to discard, the close is cancelled and nothing is saved
                    // or unsubscribed.
                    cancelClose = !WPFUtil.ConfirmDiscardChanges("Single-Line Diagram Feeder Graphics");
                }
            }

            if (cancelClose)
            {
                e.Cancel = true;
            }
            else
            {
                WPFUtil.SavePlacement(this, "");
                WPFUtil.SavePlacement(MainGrid, "");

                FileOneLineFeederViewModel vm = DataContext as FileOneLineFeederViewModel;
                if (vm != null)
                {
                    vm.RequestFocusOnGroupGrid -= FocusOnGroupGrid;
                    vm.RequestFocusOnGraphicGrid -= FocusOnGraphicGrid;
                }
            }
        }
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
            WPFUtil.LoadPlacement(MainGrid, "");

            groupGrid.Focus();
        }

        private enum GroupGridColumns
        {
            NAME,
            TYPE
        }

        /// <summary>
        /// Opens the drop-down as soon as an editing combo box appears, so one click shows the
        /// choices.
        /// </summary>
        private void ComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            if (cb != null)
            {
                cb.Focus();
                cb.IsDropDownOpen = true;
            }
        }

        private void graphicsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Endast för kolumnen "File Name"
            if (e.EditAction != DataGridEditAction.Commit) return;
            var header = e.Column.Header as string;
            if (header == null || header != "File Name") return;

            var editor = e.EditingElement as TextBox;
            if (editor == null) return;

            var newFileName = editor.Text?.Trim();
            if (string.IsNullOrEmpty(newFileName)) return;

            var vm = DataContext as FileOneLineFeederViewModel;
            if (vm == null || vm.Doc == null) return;

            // Runs the family check later at idle priority, after the cell edit has finished.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                OneLineDiagram.CheckFamilyExistsClass
                    .CheckFamilyExists(vm.Doc, newFileName, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.TEXT_CUSTOMIZATION);
            }), DispatcherPriority.ApplicationIdle);
        }
        private void DataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var cell = sender as DataGridCell;
            if (cell != null && !cell.IsEditing)
            {
                // Hitta raden via visual tree
                var row = FindVisualParent<DataGridRow>(cell);
                if (row != null)
                {
                    int columnIndex = cell.Column.DisplayIndex;

                    // DisplayIndex is the column's current on-screen position, so this means
                    // whichever column is shown second.
                    if (columnIndex == 1) // Type column
                    {
                        // The first click on a Type cell only selects its row; a click on a row
                        // that is already selected starts editing.
                        if (!row.IsSelected)
                        {
                            row.IsSelected = true;
                        }
                        else
                        {
                            groupGrid.BeginEdit(e);

                            var content = cell.Content as ComboBox;
                            if (content != null)
                            {
                                if (content.IsDropDownOpen)
                                {
                                    return; // Låt WPF hantera visning av dropdown
                                }
                            }
                        }

                        // Swallows the click so the grid does not handle it further, unless the
                        // combo box's drop-down is already open.
                        e.Handled = true; // Stoppa vidare klick innan aktiv edit
                    }
                }

                cell.Focus();
            }
        }

        /// <summary>
        /// Walks up the visual tree starting with the element itself and returns the first match,
        /// or null when it reaches the root or a parent that is not a UIElement.
        /// </summary>
        public static T FindVisualParent<T>(UIElement element) where T : UIElement
        {
            while (element != null)
            {
                if (element is T parent)
                    return parent;

                element = VisualTreeHelper.GetParent(element) as UIElement;
            }
            return null;
        }
    }
}
