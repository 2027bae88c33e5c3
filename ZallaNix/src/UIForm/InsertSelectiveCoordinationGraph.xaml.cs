/*
 * Shows the dialog for building a selective coordination graph, binding it to the view model given
 * to the constructor. The window supplies the view model's close, hide and show actions, and it
 * restores its saved placement when it opens and saves it when it closes.
 */
using System;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.UIForm
{
    public partial class InsertSelectiveCoordinationGraphView : Window
    {
        public InsertSelectiveCoordinationGraphView(InsertSelectiveCoordinationGraphViewModel vm)
        {
            InitializeComponent();
            try {
                tb.SpellCheck.IsEnabled = true;
            } catch (Exception ex) {
                DMCommand.LogHandledException ("Spell check not enabled", ex, null);
            }
            DataContext = vm;

            // Each action is assigned only when the view model has none, so actions a caller set
            // beforehand are kept. CloseAction sets DialogResult to true before closing.
            if (vm.CloseAction == null)
                vm.CloseAction = () => OnOkay();

            if (vm.HideAction == null)
                vm.HideAction = () => Hide();

            if (vm.ShowAction == null)
                vm.ShowAction = () => ShowDialog();

            this.SetRevitAsOwner();
        }
        private void OnOkay()
        {
            DialogResult = true;
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this);
            title.Focus();
        }

        /// <summary>
        /// Selecting all text on focus lets typing replace the whole field at once.
        /// </summary>
        private void tb_GotFocus(object sender, RoutedEventArgs e)
        {
            tb.SelectAll();
        }
    }
}
