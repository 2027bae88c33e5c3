/*
 * A Revit-owned WPF dialog for editing project options through a ProjectOptionsViewModel built
 * from the active document. On load it may close at once; otherwise it scrolls the selected row
 * toward the middle of the list and queues a check for idle time. Combo box events load a row's
 * type list when its drop-down opens and commit the row's change once a selection settles. Closing
 * asks the user to confirm discarding unsaved changes unless the dialog was accepted or cancelled,
 * and it saves the window placement whenever the close goes ahead.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.UI;

namespace ZallaNix.UIForm
{
    public partial class ProjectOptionsView : Window
    {
        /// <summary>
        /// Records whether the cancel button click counted as a cancel, so Window_Closing can skip
        /// the discard prompt.
        /// </summary>
        private bool _cancelPressed;

        public ProjectOptionsView(UIDocument uidoc)
        {
            InitializeComponent();
            var viewModel = new ProjectOptionsViewModel(uidoc.Document);
            DataContext = viewModel;
            WPFUtil.SetRevitAsOwner(this);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            _cancelPressed = WPFUtil.IsCancelButtonPress();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            bool keepOpen = false;
            // The prompt applies only to closes that are neither accepted (DialogResult true) nor
            // made through the cancel button, such as closing from the title bar.
            if (DialogResult != true && !_cancelPressed)
            {
                // If ConfirmDiscardChanges returns false, the close is cancelled and the window
                // stays open.
                if (DataContext is ProjectOptionsViewModel viewModel && viewModel.HasChanges)
                    keepOpen = !WPFUtil.ConfirmDiscardChanges("Project Options");
            }

            if (keepOpen)
                e.Cancel = true;
            else
                WPFUtil.SavePlacement(this, "");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is ProjectOptionsViewModel viewModel)
            {
                // When the view model says it should close, the dialog ends with a false result
                // before any scrolling or handler wiring.
                if (viewModel.ShouldClose)
                {
                    DialogResult = false;
                    Close();
                    return;
                }

                if (viewModel.SelectedOptionRow != null)
                    ScrollToRow(viewModel.SelectedOptionRow);

                // Queued at ApplicationIdle so the check runs only after the window has finished
                // loading and rendering.
                Dispatcher.BeginInvoke(
                    new Action(() => viewModel.CheckIfSingleLineGraphicExists()),
                    DispatcherPriority.ApplicationIdle);
            }

            // Passing handledEventsToo as true means focus still selects the row even when a child
            // control marks GotFocus as handled.
            OptionsListControl.AddHandler(UIElement.GotFocusEvent, new RoutedEventHandler(OnRowChildGotFocus), true);
        }

        private void ScrollToRow(OptionsRowModel row)
        {
            if (row == null || OptionsListControl == null) return;

            // Posted at Loaded priority so the item containers exist before they are measured.
            OptionsListControl.Dispatcher.InvokeAsync(() =>
            {
                OptionsListControl.UpdateLayout();
                OptionsListControl.ScrollIntoView(row);
                OptionsListControl.UpdateLayout();

                var container = OptionsListControl.ItemContainerGenerator.ContainerFromItem(row) as FrameworkElement;
                if (container == null) return;

                double rowHeight = container.ActualHeight;
                // A height of zero means the container has not been measured, so the code falls
                // back to a plain BringIntoView.
                if (rowHeight <= 0d)
                {
                    container.BringIntoView();
                }
                else
                {
                    // Example: a list 300 high with rows 20 high shows 15 rows. For a selected
                    // index of 10, the target is min(10+7, Count-1) = 17. Scrolling to the top and
                    // then to 17 puts the selected row near the middle.
                    int visibleRows = (int)(OptionsListControl.ActualHeight / rowHeight);
                    int rowIndex = OptionsListControl.Items.IndexOf(row);
                    int targetIndex = Math.Min(rowIndex + visibleRows / 2, OptionsListControl.Items.Count - 1);
                    OptionsListControl.ScrollIntoView(OptionsListControl.Items[0]);
                    OptionsListControl.UpdateLayout();
                    OptionsListControl.ScrollIntoView(OptionsListControl.Items[targetIndex]);
                }
            }, DispatcherPriority.Loaded);
        }

        private void OnRowChildGotFocus(object sender, RoutedEventArgs e)
        {
            // Maps the focused element to its ListBoxItem, so clicking into a combo selects the
            // row that contains it.
            var item = OptionsListControl.ContainerFromElement(e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item != null && !item.IsSelected)
                item.IsSelected = true;
        }

        private void OptionCombo_DropDownOpened(object sender, EventArgs e)
        {
            var combo = sender as ComboBox;
            if (combo == null) return;
            var row = combo.DataContext as OptionsRowModel;
            if (row == null) return;
            var viewModel = DataContext as ProjectOptionsViewModel;
            if (viewModel == null) return;
            // Loads the row's type list only when its drop-down first opens.
            viewModel.EnsureTypeListLoaded(row);
        }

        private void OptionCombo_DropDownClosed(object sender, EventArgs e)
        {
            var combo = sender as ComboBox;
            if (combo == null) return;
            var row = combo.DataContext as OptionsRowModel;
            if (row == null) return;
            var viewModel = DataContext as ProjectOptionsViewModel;
            if (viewModel == null) return;
            viewModel.CommitRowChange(row);
        }

        private void OptionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var combo = sender as ComboBox;
            if (combo == null) return;
            // Changes made while the list is open are only browsing and are committed by
            // DropDownClosed. Keyboard changes on a closed combo are committed here.
            if (combo.IsDropDownOpen) return;
            var row = combo.DataContext as OptionsRowModel;
            if (row == null) return;
            var viewModel = DataContext as ProjectOptionsViewModel;
            if (viewModel == null) return;
            viewModel.CommitRowChange(row);
        }
    }
}
