/*
 * Code-behind for a smaller dialog bound to InsertDistributionEquipmentGraphicOnlyViewModel. It
 * saves and restores the placement of the window and its graphic grid, puts focus on the type
 * popup, and closes with DialogResult true on OK or a list double-click. Cancel closes without
 * setting it.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for InsertDistributionEquipmentGraphicOnly.xaml
    /// </summary>
    public partial class InsertDistributionEquipmentGraphicOnly : Window
    {
        public InsertDistributionEquipmentGraphicOnly(InsertDistributionEquipmentGraphicOnlyViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;

            WPFUtil.SetRevitAsOwner(this);
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, "");
            WPFUtil.SavePlacement(GraphicGrid, "");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WPFUtil.LoadPlacement(GraphicGrid, "");
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // The window's placement is loaded before it is shown; the graphic grid is restored
            // later, in Window_Loaded.
            WPFUtil.LoadPlacement(this, "", true);
            popupType.Focus();
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            OnOk();
        }
        private void OnOk()
        {
            DialogResult = true;
            Close();
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Leaving DialogResult unset makes ShowDialog return false.
            Close();
        }

        private void ListBoxDM_MouseDoubleClickList(object sender, MouseButtonEventArgs e)
        {
            OnOk();
        }
    }
}
