/*
 * Hosts a Revit dialog for single-line diagram device graphics, bound to a view model built from
 * the active document. The constructor connects the view model's two focus requests to the group
 * and graphics grids, and Window_Closing disconnects them after saving the placement of the window
 * and MainGrid. Closing asks before discarding changes unless DialogResult is true or the cancel
 * flag is set. A committed File Name edit starts a family existence check once the dispatcher is
 * idle. Clicks on cells at the TYPE display index select the row first and start editing on a
 * later click.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.UI;

namespace ZallaNix.UIForm
{
    public partial class FileOneLineGraphicsView : Window
    {
        /// <summary>
        /// Set by the cancel button handler; when true, Window_Closing skips the discard-changes
        /// prompt.
        /// </summary>
        private bool _cancelPressed = false;

        public FileOneLineGraphicsView(UIDocument uidoc)
        {
            InitializeComponent();
            var viewModel = new FileOneLineGraphicsViewModel(uidoc.Document);
            if (viewModel != null)
            {
                // These handlers are removed in Window_Closing, so the view model stops holding a
                // reference to this window once it closes.
                viewModel.RequestFocusOnGroupGrid += FocusOnGroupGrid;
                viewModel.RequestFocusOnGraphicGrid += FocusOnGraphicGrid;
            }
            DataContext = viewModel;
            FocusOnGroupGrid();
            WPFUtil.SetRevitAsOwner(this);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            _cancelPressed = WPFUtil.IsCancelButtonPress();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The prompt appears only when the dialog wasn't accepted, the cancel flag is unset
            // and the view model reports changes; declining cancels the close and skips saving
            // placement.
            if ((DialogResult != true && _cancelPressed == false) &&
                (DataContext is FileOneLineGraphicsViewModel vm && vm.HasChanges) &&
                !WPFUtil.ConfirmDiscardChanges("Single-Line Diagram Device Graphics"))
            {
                e.Cancel = true;
                return;
            }
            WPFUtil.SavePlacement(this);
            WPFUtil.SavePlacement(MainGrid);
            if (DataContext is FileOneLineGraphicsViewModel viewModel)
            {
                viewModel.RequestFocusOnGroupGrid -= FocusOnGroupGrid;
                viewModel.RequestFocusOnGraphicGrid -= FocusOnGraphicGrid;
            }
        }

        private void FocusOnGroupGrid()
        {
            groupGrid.Focus();
        }

        private void FocusOnGraphicGrid()
        {
            graphicsGrid.Focus();
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
            WPFUtil.LoadPlacement(MainGrid);

            groupGrid.Focus();
        }

        private void ComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Focusing the combo box and opening its drop-down as soon as it loads shows its
            // choices without a further click.
            var cb = sender as ComboBox;
            if (cb != null)
            {
                cb.Focus();
                cb.IsDropDownOpen = true;
            }
        }

        /// <summary>
        /// Values are compared with column display indices: NAME is 0 and TYPE is 1.
        /// </summary>
        private enum GroupGridColumns
        {
            NAME,
            TYPE,
        }

        private void graphicsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit) return;
            // Only commits in the column whose header is the string "File Name" are checked, and
            // names that are empty after trimming are ignored.
            if (!(e.Column.Header is string header) || header != "File Name") return;
            if (!(e.EditingElement is TextBox textBox)) return;

            string newFileName = textBox.Text?.Trim();
            if (string.IsNullOrEmpty(newFileName)) return;

            var viewModel = this.DataContext as FileOneLineGraphicsViewModel;
            if (viewModel?.Doc == null) return;

            // Delay to ensure ViewModel commands have completed before check
            Dispatcher.BeginInvoke(new Action(() =>
            {
                OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(viewModel.Doc, newFileName,
                    OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.TEXT_CUSTOMIZATION);
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void DataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridCell cell && !cell.IsEditing)
            {
                var row = FindVisualParent<DataGridRow>(cell);
                if (row != null)
                {
                    var displayIndex = cell.Column.DisplayIndex;

                    // A click on an unselected row only selects it; a click on a selected row
                    // begins editing. In both cases e.Handled blocks the default click handling,
                    // except when the combo box drop-down is already open.
                    if (displayIndex == (int)GroupGridColumns.TYPE)
                    {
                        if (!row.IsSelected)
                        {
                            row.IsSelected = true;
                        }
                        else
                        {
                            groupGrid.BeginEdit(e);
                            var comboBox = cell.Content as ComboBox;
                            if (comboBox != null && comboBox.IsDropDownOpen)
                            {
                                // Do nothing because the drop-down is already open
                                return;
                            }
                        }

                        e.Handled = true;
                    }
                }
                // This is reached for every cell that isn't editing, except the open drop-down
                // case, which returns early.
                cell.Focus();
            }
        }

        /// <summary>
        /// Checks the element itself first, then walks up the visual tree. It returns null at the
        /// root or when a parent isn't a UIElement, because the as cast yields null.
        /// </summary>
        public static T FindVisualParent<T>(UIElement element) where T : UIElement
        {
            var parent = element;
            while (parent != null)
            {
                if (parent is T correctlyTyped)
                {
                    return correctlyTyped;
                }
                parent = VisualTreeHelper.GetParent(parent) as UIElement;
            }
            return null;
        }
    }
}
