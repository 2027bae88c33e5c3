/*
 * Code-behind for the user options dialog. It binds the view model and gives it a callback that
 * refocuses the path text box. It also guards closing: unless the window is closing with OK or
 * after the cancel check, unsaved model changes ask the user to confirm discarding them. Placement
 * is saved only when the close goes ahead.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Media3D;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for UserOptions.xaml
    /// </summary>
    public partial class UserOptionsView : Window
    {
        public UserOptionsView(UserOptionsViewModel vm)
        {
            InitializeComponent();
            WPFUtil.SetRevitAsOwner(this);
            DataContext = vm;
            // Lets the view model put focus back on the path box and select its text when the path
            // check fails.
            vm.FocusAndSelectTextBox = SelectAndFocusTextBox;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Pushes the path box text into the source first, so HasChanges compares against the
            // path as typed.
            path.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();

            // When ConfirmDiscardChanges returns false the close is cancelled and the placement is
            // not saved.
            if (DialogResult != true && _cancelPressed == false
                && DataContext is UserOptionsViewModel vm && vm.Model.HasChanges && WPFUtil.ConfirmDiscardChanges("User Options") == false)
                e.Cancel = true;
            else
                WPFUtil.SavePlacement(this);
        }

        private void Window_SourceInitialized(object sender, System.EventArgs e)
        {
            WPFUtil.LoadPlacement(this, forceVisible: true);
            path.Focus();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        bool _cancelPressed = false;
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            _cancelPressed = WPFUtil.IsCancelButtonPress();
        }

        private void LbOCPGraphic_MouseDoubleClickList(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Select the text and focus.
        /// </summary>
        private void SelectAndFocusTextBox()
        {
            path.Focus();
            path.SelectAll();
        }
    }
}
