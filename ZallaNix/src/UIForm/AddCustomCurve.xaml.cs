/*
 * Code-behind for a dialog window bound to an AddCustomCurveViewModel. The view model closes the
 * window with a true DialogResult by invoking CloseAction, which the constructor fills in only
 * when the caller left it empty.
 */
using ZallaNix.Utilities;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for AddCustomCurve.xaml
    /// </summary>
    public partial class AddCustomCurve : Window
    {
        private AddCustomCurveViewModel vm;
        public AddCustomCurve(AddCustomCurveViewModel _vm)
        {
            InitializeComponent();
            vm = _vm;
            this.DataContext = vm;
            if(vm.CloseAction == null)
            {
                vm.CloseAction = new Action(() => OnOkay());
            }
            WPFUtil.SetRevitAsOwner(this);
        }

        private void OnOkay()
        {
            DialogResult = true;
            Close();
            return;
        }
    }
}
