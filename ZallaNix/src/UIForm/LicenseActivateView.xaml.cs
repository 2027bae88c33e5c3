using Autodesk.Revit.DB;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm
{
    public partial class LicenseActivateView : Window
    {
        public LicenseActivateView(Document doc)
        {
            this.InitializeComponent();

            LicenseActivateViewModel vm = new LicenseActivateViewModel(doc);
            // The view model asks for focus and closing through events, so it never holds a
            // reference to the window or its controls. It closes only once a licence is installed
            // or a maintenance word has run, so closing accepts the dialog.
            vm.FocusLicenseCodeRequested += (s, e) => this.FocusAndSelect(this.textLicenseCode);
            vm.FocusPasswordRequested += (s, e) => this.FocusAndSelect(this.textPassword);
            vm.CloseRequested += (s, e) => this.DialogResult = true;

            this.DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
        }



        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            this.textEmail.Focus();
        }

        /// <summary>
        /// Focuses the box and selects all of its text so a wrong value can be typed over at once.
        /// </summary>
        private void FocusAndSelect(TextBox box)
        {
            box.Focus();
            box.SelectAll();
        }
    }
}
