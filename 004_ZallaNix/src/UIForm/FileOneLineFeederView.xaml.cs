/*
 * Hosts a Revit-document view model in a window and keeps focus, editing and closing in step with
 * it. The constructor subscribes to the view model's two focus-request events, and Closing removes
 * those handlers. Placement of the window and MainGrid is restored in SourceInitialized and saved
 * on close. Closing asks before discarding unsaved changes unless the dialog was accepted or
 * Cancel was pressed. Clicks in the group grid's type column select the row first and open the
 * editor on a second click. Commits to the File Name column queue a family-existence check.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.DialogControl;
using Newtonsoft.Json.Linq;
using PLUS;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for FileOneLineFeederView.xaml
    /// </summary>
    public partial class FileOneLineFeederView : Window
    {
        /// <summary>
        /// Set by the Cancel click handler; when true, Closing skips the discard prompt.
        /// </summary>
        private bool _cancelPressed;

        public FileOneLineFeederView(UIDocument uidoc)
        {
            InitializeComponent();

            FileOneLineFeederViewModel viewModel = new FileOneLineFeederViewModel(uidoc.Document);

            if (viewModel != null)
            {
                viewModel.RequestFocusOnGroupGrid += FocusOnGroupGrid;
                viewModel.RequestFocusOnGraphicGrid += FocusOnGraphicGrid;
            }

            // Closing and CellEditEnding recover the view model only through this DataContext
            // cast, so it must stay a FileOneLineFeederViewModel.
            this.DataContext = viewModel;         
            
            FocusOnGroupGrid();
            
            WPFUtil.SetRevitAsOwner(this);            
        }

        private void FocusOnGroupGrid()
        {
            this.groupGrid.Focus();
        }

        private void FocusOnGraphicGrid()
        {
            this.graphicsGrid.Focus();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            _cancelPressed = WPFUtil.IsCancelButtonPress();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // DialogResult is a nullable bool, so both null and false count as not accepted here.
            // The prompt appears only when the view model reports changes; declining it sets
            // e.Cancel and the window stays open.
            if ((this.DialogResult != true) && !_cancelPressed)
            {
                FileOneLineFeederViewModel viewModel = this.DataContext as FileOneLineFeederViewModel;

                if ((viewModel != null) && (viewModel.HasChanges))
                {
                    if (!WPFUtil.ConfirmDiscardChanges("Single-Line Diagram Feeder Graphics"))
                    {
                        e.Cancel = true;                        
                    }
                }
            }

            // Placement is saved and handlers are removed only when the close goes ahead, so a
            // refused close leaves the still-open window subscribed.
            if (!e.Cancel)
            {
                // Save placement.
                WPFUtil.SavePlacement(this, "");              
                WPFUtil.SavePlacement(MainGrid, "");                

                // Remove all events.
                FileOneLineFeederViewModel viewModel = this.DataContext as FileOneLineFeederViewModel;
                
                if (viewModel != null)
                {
                    viewModel.RequestFocusOnGroupGrid -= FocusOnGroupGrid;
                    viewModel.RequestFocusOnGraphicGrid -= FocusOnGraphicGrid;
                }
            }
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // Runs before the window is shown, restoring the window first and then MainGrid, in
            // the same order Closing saves them.
            WPFUtil.LoadPlacement(this, "", true);            
            WPFUtil.LoadPlacement(MainGrid, "");            
                        
            this.groupGrid.Focus();
        }

        /// <summary>
        /// Focuses any ComboBox wired to this handler and opens its drop-down as soon as it loads,
        /// so an editor created by BeginEdit opens without a second click.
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

        /// <summary>
        /// Values 0 and 1 are compared with a column's DisplayIndex, so TYPE matches whichever
        /// column is currently shown second.
        /// </summary>
        private enum GroupGridColumns
        {
            NAME, TYPE
        }

        // Select ComboBox control on single click.
        void DataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DataGridCell cell = sender as DataGridCell;

            if (cell != null && !cell.IsEditing)
            {
                DataGridRow row = FindVisualParent<DataGridRow>(cell);

                if (row != null)
                {
                    // DisplayIndex is the on-screen position; only the TYPE position gets special
                    // handling, and every other column just receives focus below.
                    int IxColumn = cell.Column.DisplayIndex;

                    switch (IxColumn)
                    {
                        case (int)GroupGridColumns.TYPE:
                            {
                                // A click on an unselected row only selects it and is marked
                                // handled; a click on an already selected row starts editing with
                                // the same mouse arguments.
                                if (!row.IsSelected)
                                {
                                    row.IsSelected = true;
                                }
                                else
                                {
                                    this.groupGrid.BeginEdit(e);

                                    ComboBox cb = cell.Content as ComboBox;

                                    // Quit the method to keep it opened.
                                    if (cb != null && cb.IsDropDownOpen)
                                    {
                                        // Leaves before e.Handled and cell.Focus, so the click
                                        // still reaches the open drop-down.
                                        return;
                                    }
                                }

                                // Marking the click handled stops the DataGrid's own mouse
                                // handling for it.
                                e.Handled = true;
                            }
                            break;
                    }
                }

                cell.Focus();
            }
        }

        // Find the visual tree parent of a certain type.
        public static T FindVisualParent<T>(UIElement element) where T : UIElement
        {
            // The search begins at the element itself, so an element that is already a T is
            // returned. It returns null at the root, or when GetParent yields something that is
            // not a UIElement.
            var parent = element;

            while (parent != null)
            {
                var correctlyTyped = parent as T;

                if (correctlyTyped != null)
                {
                    return correctlyTyped;
                }

                parent = VisualTreeHelper.GetParent(parent) as UIElement;
            }

            return null;
        }

        // Detect changes to File Name column during edit.
        private void graphicsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Only handle commits from the File Name column.
            if (e.EditAction != DataGridEditAction.Commit)
                return;

            string header = e.Column.Header as string;
            // Headers that are not strings are skipped, and the match is exact and case-sensitive.
            if (header == null || header != "File Name")
                return;

            // Get the edited value from the editing element
            if (!(e.EditingElement is TextBox tb))
                return;

            // The trimmed text is what gets checked, and whitespace-only entries are ignored.
            string newFileName = tb.Text?.Trim();
            if (string.IsNullOrEmpty(newFileName))
                return;

            // Get the ViewModel from DataContext
            if (!(this.DataContext is FileOneLineFeederViewModel vm))
                return;

            // The check is queued on the dispatcher at ApplicationIdle priority, so it runs after
            // this edit finishes committing. The closure captures vm and newFileName as they are
            // now.
            if (vm.Doc == null)
                return;

            // Handle logic asynchronously after cell edit ends
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Call existing check logic
                OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(
                    vm.Doc,
                    newFileName,
                    OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.TEXT_CUSTOMIZATION
                );
            }), DispatcherPriority.ApplicationIdle);
        }

    }
}
