using System.Text.RegularExpressions;
using System;
using System.Windows;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public partial class GetEmailView : Window
    {

        /// <summary>
        /// Requires exactly one "@", no whitespace, and a dot with text on both sides after the
        /// "@"; the same pattern is used in the view model.
        /// </summary>
        private const string EmailRegex = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";

        public GetEmailView()
        {
            InitializeComponent();
            var viewModel = new GetEmailViewModel();
            DataContext = viewModel;
            WPFUtil.SetRevitAsOwner(this);
        }

        void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, "");
        }
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
            this.Email.Focus();
        }

        private void Email_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter submits through the same check as the OK button.
            if (e.Key == Key.Enter)
            {
                OnOk();
            }
        }

        void Button_Click_OK(object sender, RoutedEventArgs e)
        {
            OnOk();
        }

        private void OnOk()
        {
            // An invalid entry keeps the window open and returns focus to the box.
            if (!string.IsNullOrEmpty(Email.Text) && Regex.IsMatch(Email.Text, EmailRegex))
            {
                DialogResult = true;
                Close();
            }
            else
            {
                DMUtil.MessageBox("Enter a valid email address.");
                this.Email.Focus();
            }
        }

        void Button_Click_Cancel(object sender, RoutedEventArgs e)
        {
            // Cancel returns false explicitly rather than leaving the result unset.
            DialogResult = false;
            Close();
        }
    }
}
