/*
 * Runs a Revit project options dialog whose handlers all read back the view model the constructor
 * builds from the document and sets as DataContext. On load the window may close at once;
 * otherwise it scrolls the selected row toward the middle of the list, queues a graphic check for
 * idle time, and hooks focus so focusing a control inside a row selects that row. Combo boxes load
 * a row's type list when their drop-down opens and commit the row once the choice is final.
 * Closing asks before discarding changes, then saves the window placement.
 */
using System;
using System.Linq;
using Autodesk.Revit.UI;
using WPF = System.Windows.Controls;

namespace ZallaNix.UIForm
{
    public partial class ProjectOptionsView : System.Windows.Window
    {
        /// <summary>
        /// Set by the cancel button handler; when true, Window_Closing skips the discard-changes
        /// prompt.
        /// </summary>
        private bool _cancelPressed;

        public ProjectOptionsView(Autodesk.Revit.UI.UIDocument uidoc)
        {
            InitializeComponent();

            var vm = new ProjectOptionsViewModel(uidoc.Document);
            DataContext = vm;

            WPFUtil.SetRevitAsOwner(this);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
        }

        private void BtnCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _cancelPressed = WPFUtil.IsCancelButtonPress();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // When the prompt declines, e.Cancel is set and the return also skips SavePlacement,
            // so placement is saved only when the window really closes.
            if ((DialogResult == null || (bool)DialogResult == false) && !_cancelPressed)
            {
                // 有未保存的变更时，询问用户是否放弃
                if (DataContext is ProjectOptionsViewModel vm && vm.HasChanges)
                {
                     if (!WPFUtil.ConfirmDiscardChanges("Project Options")) { e.Cancel = true; return; }
                }
            }

            WPFUtil.SavePlacement(this, "");
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext is ProjectOptionsViewModel vm)
            {
                // Closing here still runs Window_Closing, whose prompt applies because
                // DialogResult is false.
                if (vm.ShouldClose)
                {
                    DialogResult = false;
                    Close();
                    return;
                }
                // 智能滚动到当前选中的选项行
                if (vm.SelectedOptionRow != null)
                {
                    ScrollToRow(vm.SelectedOptionRow);
                }

                // 窗口空闲时检查 SingleLine Graphic 是否存在
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Queued at ApplicationIdle so the check runs after the window has rendered
                    // rather than delaying Loaded.
                    vm.CheckIfSingleLineGraphicExists();
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
            // 使用附加事件处理器订阅子元素的 GotFocus 事件（bubbling）。
            // 这能捕获行内控件获得焦点的事件，从而选中对应行，使值变更被正确归属到行。
            OptionsListControl.AddHandler(System.Windows.UIElement.GotFocusEvent, new System.Windows.RoutedEventHandler(OnRowChildGotFocus), true);
        }

        // 将指定 OptionsRowModel 滚动到列表可视区域中央
        private void ScrollToRow(OptionsRowModel row)
        {
            if (row == null || OptionsListControl == null) return;
            // Runs at Loaded priority so item containers exist before their heights are read.
            OptionsListControl.Dispatcher.InvokeAsync(() =>
            {
                OptionsListControl.UpdateLayout();
                OptionsListControl.ScrollIntoView(row);
                OptionsListControl.UpdateLayout();

                if (!(OptionsListControl.ItemContainerGenerator.ContainerFromItem(row) is System.Windows.FrameworkElement container)) return;

                double itemHeight = container.ActualHeight;
                // A zero height would make the division below meaningless, so the plain
                // BringIntoView is used instead.
                if (itemHeight <= 0) { container.BringIntoView(); return; }

                // Example: list 300 high, rows 30 high gives visibleCount 10; for idx 20,
                // bottomIdx is Min(25, Count - 1). Scrolling from the top down to row 25 leaves it
                // at the bottom edge, so row 20 sits about half a screen above it.
                int visibleCount = (int)(OptionsListControl.ActualHeight / itemHeight);
                int idx = OptionsListControl.Items.IndexOf(row);
                int bottomIdx = Math.Min(idx + visibleCount / 2, OptionsListControl.Items.Count - 1);

                // 先滚动到顶部，再把目标项下方半屏处的项滚入视图，使目标项居中
                OptionsListControl.ScrollIntoView(OptionsListControl.Items[0]);
                OptionsListControl.UpdateLayout();
                OptionsListControl.ScrollIntoView(OptionsListControl.Items[bottomIdx]);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // 当任意子元素（如 ComboBox）获得焦点时，
        // 确保对应的 ListBoxItem（行）被选中。这样用户通过点击或键盘移动到行内控件时，
        // Selector.SelectedItem 会随之更新，避免将选择/输入错误地归属到之前的行。
        private void OnRowChildGotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            // ContainerFromElement walks up from the focused element to its ListBoxItem; focus
            // outside any row yields no item and nothing changes.
            if (OptionsListControl.ContainerFromElement(e.OriginalSource as System.Windows.DependencyObject) is System.Windows.Controls.ListBoxItem li)
            {
                if (!li.IsSelected)
                {
                    li.IsSelected = true;
                }
            }
        }

        private void OptionCombo_DropDownOpened(object sender, System.EventArgs e)
        {
            if (!(sender is System.Windows.Controls.ComboBox comboBox)) return;
            if (!(comboBox.DataContext is OptionsRowModel row)) return;
            if (!(DataContext is ProjectOptionsViewModel vm)) return;
            // The type list is filled only when a drop-down is first opened.
            vm.EnsureTypeListLoaded(row);
        }

        private void OptionCombo_DropDownClosed(object sender, System.EventArgs e)
        {
            if (!(sender is System.Windows.Controls.ComboBox comboBox)) return;
            if (!(comboBox.DataContext is OptionsRowModel row)) return;
            if (!(DataContext is ProjectOptionsViewModel vm)) return;
            // 下拉框关闭时立即应用选择
            vm.CommitRowChange(row);
        }

        private void OptionCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.ComboBox comboBox)) return;
            // 下拉框展开时不立即提交，等关闭时统一处理。
            if (comboBox.IsDropDownOpen) return;
            if (!(comboBox.DataContext is OptionsRowModel row)) return;
            if (!(DataContext is ProjectOptionsViewModel vm)) return;
            // Reached for changes made with the drop-down closed, such as arrow keys on a focused
            // combo box.
            vm.CommitRowChange(row);
        }
    }
}
