using System;
using System.Windows;
using System.ComponentModel;
using ZallaNix.UIForm;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for FileOneLineGraphics.xaml
    /// </summary>
    public partial class FileOneLineGraphicsView : Window
    {
        bool _cancelPressed = false;
         
        public FileOneLineGraphicsView(Autodesk.Revit.UI.UIDocument uidoc)
        {    
            
            InitializeComponent();
            
            FileOneLineGraphicsViewModel vm = new FileOneLineGraphicsViewModel(uidoc.Document);
            if (vm != null)
            {
                vm.RequestFocusOnGroupGrid += FocusOnGroupGrid;
                vm.RequestFocusOnGraphicGrid += FocusOnGraphicGrid;
            }         
            this.DataContext = vm;   

            // The window is not shown yet here. SourceInitialized sets focus on groupGrid again
            // once placement is restored.
            this.FocusOnGroupGrid();                           
            WPFUtil.SetRevitAsOwner(this);
        }

        private enum GroupGridColumns
        {
            NAME = 0,
            TYPE = 1
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // This records the result of WPFUtil.IsCancelButtonPress rather than assuming true,
            // and Window_Closing reads it.
            _cancelPressed = WPFUtil.IsCancelButtonPress();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // A null DialogResult counts as not accepted. The prompt is skipped when the Cancel
            // button set _cancelPressed, so only other ways of closing ask before discarding
            // changes.
            if (!(DialogResult ?? false) && !_cancelPressed)
            {
                FileOneLineGraphicsViewModel vm = DataContext as FileOneLineGraphicsViewModel;
                if (vm != null && vm.HasChanges && !WPFUtil.ConfirmDiscardChanges("Single-Line Diagram Device Graphics"))
                    e.Cancel = true;
            }

            // Placement is saved and handlers detached only when the close goes ahead. A vetoed
            // close leaves the window fully wired.
            if (!e.Cancel)
            {
                // remember position of window
                WPFUtil.SavePlacement(this, String.Empty);
                WPFUtil.SavePlacement(MainGrid, String.Empty);

                FileOneLineGraphicsViewModel vm = DataContext as FileOneLineGraphicsViewModel;
                if (vm != null)
                {
                    vm.RequestFocusOnGroupGrid -= FocusOnGroupGrid;
                    vm.RequestFocusOnGraphicGrid -= FocusOnGraphicGrid;
                }
            }
        }

        /// <summary>
        /// Return focus to grid
        /// </summary>
        private void FocusOnGroupGrid()
        {
            groupGrid.Focus();
        }

        private void FocusOnGraphicGrid()
        {
            graphicsGrid.Focus();
        }

        /// <summary>
        /// Attach to Source Intialized to "fix" Revit 2022 crash on opening from Revit 2021
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // restore window from registry keys
            WPFUtil.LoadPlacement(this, String.Empty, restoreSize: true);
            // MainGrid placement is restored after the window's placement, matching the order they
            // are saved on close.
            WPFUtil.LoadPlacement(MainGrid, String.Empty);

            groupGrid.Focus();
        }

        /// <summary>
        /// Allows for the combobox to open after clicking on device to rotate
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                comboBox.Focus();
                // The editing template is created by BeginEdit, so opening the drop-down on load
                // lets one click show the choices.
                comboBox.IsDropDownOpen = true;
            }
        }

        /// <summary>
        /// Triggered when editing completes. When a new file name is committed, queues a check that the family exists in the document.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void graphicsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit)
                return;

            string columnHeader = e.Column.Header as string;

            // This must match the Header text in the XAML exactly, or no file check is queued.
            if (columnHeader == null || columnHeader != "File Name")
                return;
            
            var txt = e.EditingElement as TextBox;

            if (txt == null) return;

            string newFileName = txt.Text?.Trim();

            // Blank or whitespace-only names trigger no lookup.
            if (string.IsNullOrEmpty(newFileName))
                return;

            if (DataContext is not FileOneLineGraphicsViewModel vm || vm.Doc is null)
                return;
            
            // Queue the file lookup to run after the edit has been committed
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Runs at ApplicationIdle so the family check happens after the DataGrid has
                // committed the edit to the bound item. It uses the trimmed text captured here,
                // not a later read of the cell.
                OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(vm.Doc, newFileName, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.TEXT_CUSTOMIZATION);
            }), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Restores interactive cell editing for the DataGrid by enabling edit mode for the clicked cell. It includes logic for specific columns that require combobox selection.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridCell cell && !cell.IsEditing)
            {
                DataGridRow row = FindVisualParent<DataGridRow>(cell);
                
                if (row != null)
                {
                    int columnIndex = cell.Column.DisplayIndex;

                    // This compares the column's display position, not its identity, with the
                    // enum. If the user reorders columns, the check follows the column now at
                    // position 1. The handler is attached only to groupGrid cells through the cell
                    // style.
                    if (columnIndex == (int)GroupGridColumns.TYPE)
                    {
                        // The first click on an unselected row only selects it. A second click on
                        // the selected row begins editing.
                        if (!row.IsSelected)
                        {
                            row.IsSelected = true;
                        }
                        else
                        {
                            // Begin the editing of the cell if the row is selected already
                            groupGrid.BeginEdit(e);
                            // With the drop-down already open, the event is left unhandled so the
                            // click reaches the ComboBox itself.
                            if (cell.Content is ComboBox comboBox && comboBox.IsDropDownOpen)
                            {                                
                                return;
                            }
                        }
                        // Marking the event handled stops the DataGrid's default click handling
                        // for the Type column.
                        e.Handled = true;
                    }
                }
                // Every cell not already editing gets focus, whatever its column.
                cell.Focus();
            }
        }

        /// <summary>
        /// Finds the nearest visual parent of the given type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="element"></param>
        /// <returns></returns>
        public static T FindVisualParent<T>(UIElement element) where T : UIElement
        {
            UIElement parent = element;
            while (parent != null)
            {
                if (parent is T correctlyTyped)
                {
                    return correctlyTyped;
                }
                // GetParent returns a DependencyObject. A parent that is not a UIElement ends the
                // walk, and null is returned.
                parent = VisualTreeHelper.GetParent(parent) as UIElement;
            }
            return null;
        }
    }
}
