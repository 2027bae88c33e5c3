/*
 * Code-behind that creates its own LicenseActivateViewModel and turns the view model's three
 * request events into actions on the window: focus-and-select on the license code box,
 * focus-and-select on the password box, or closing the window. This lets the view model drive
 * focus and closing without touching controls. The email box gets the initial focus.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm
{
    public partial class LicenseActivateView : Window
    {
        public LicenseActivateView(Autodesk.Revit.DB.Document doc)
        {
            InitializeComponent();
            LicenseActivateViewModel vm = new LicenseActivateViewModel(doc);
            vm.FocusLicenseCodeRequested += (s, e) => FocusAndSelect(textLicenseCode);
            vm.FocusPasswordRequested += (s, e) => FocusAndSelect(textPassword);
            vm.CloseRequested += (s, e) => this.Close();
            DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
        }

        void Window_SourceInitialized(object sender, System.EventArgs e)
        {
            textEmail.Focus();
        }

        /// <summary>
        /// Selecting all the text lets the next typing replace the field's contents.
        /// </summary>
        private static void FocusAndSelect(TextBox box)
        {
            box.Focus();
            box.SelectAll();
        }
    }
}
