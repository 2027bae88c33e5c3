/*
 * Code-behind for a dialog that edits the OCP and ID graphic choices held by its view model. It
 * binds the view model and supplies a close callback that sets DialogResult to true, unless the
 * view model already has one. It keeps the placement of the window and its two grids under the
 * single key "ID", restoring it on SourceInitialized and Loaded and saving it on Closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for OCP_ID_ChangeFamily.xaml
    /// </summary>
    public partial class OCP_ID_ChangeFamily : Window
    {
        string PlacementName;
        public OCP_ID_ChangeFamily(OCP_ID_ChangeFamilyViewModel vm)
        {
            PlacementName = "ID";
            InitializeComponent();
            this.DataContext = vm;



            // The view model's OK command ends by invoking CloseAction, so this callback is what
            // makes a saved edit return true from ShowDialog.
            if (vm.CloseAction == null)
                vm.CloseAction = () => Button_OK_Click();

            WPFUtil.SetRevitAsOwner(this);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, PlacementName);
            WPFUtil.SavePlacement(OneLineGrid, PlacementName);
            WPFUtil.SavePlacement(ModelGrid, PlacementName);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WPFUtil.LoadPlacement(OneLineGrid, PlacementName);
            WPFUtil.LoadPlacement(ModelGrid, PlacementName);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, PlacementName, true);
            OCPEquipmentType.Focus();

        }


        private void Button_OK_Click()
        {
            DialogResult = true;
            this.Close();
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel closes without setting DialogResult, so ShowDialog reports false and nothing
            // is saved.
            this.Close();
        }
    }
}
