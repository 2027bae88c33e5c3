/*
 * Modal window that asks for an email address; it is owned by the Revit main window and keeps its
 * position between uses. Pressing Enter in the box and clicking OK both go through OnOk, which
 * closes with a true result only when the text matches the pattern, while Cancel closes with
 * false.
 */
using System.Windows;
using System.Windows.Input;
using System.Text.RegularExpressions;
using System.ComponentModel;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for GetEmailView.xaml
    /// </summary>
    public partial class GetEmailView : Window
    {
        const string EmailRegex = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";

        public GetEmailView()
        {
            InitializeComponent();
            // The view model is attached for binding, but OnOk reads the text box directly.
            GetEmailViewModel vm = new GetEmailViewModel();

            this.DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
        }


        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
        }

        private void Window_SourceInitialized(object sender, System.EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true); //must put the "true" here, just after WPFUtil.LoadPlacement(Window). Not inside WPFUtil.LoadPlacement
            Email.Focus();
        }

        private void Email_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                OnOk();
            }
        }
        private void Button_Click_OK(object sender, RoutedEventArgs e)
        {
            OnOk();
        }

        private void OnOk()
        {
            // Empty or non-matching text keeps the window open and puts focus back in the box.
            if (!string.IsNullOrEmpty(Email.Text) && Regex.IsMatch(Email.Text, EmailRegex))
            {
                DialogResult = true;
                Close();
            }
            else
            {
                DMUtil.MessageBox("Enter a valid email address.");
                Email.Focus();
            }
        }

        private void Button_Click_Cancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
