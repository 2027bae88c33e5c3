/*
 * Generic dialog for picking one item from a list bound to the given view model, with a window
 * title and list label supplied by the caller. The registry name passed to the constructor keys
 * the saved window placement, which is restored when the native window is created and saved on
 * closing. OK and a double-click return DialogResult true; Cancel closes without setting it.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for SelectFromList.xaml
    /// </summary>
    public partial class SelectFromList : Window
    {
        private string RegistryName { get; set; }

        public SelectFromList(string WindowLabel, string ListLabel, string _registryName, SelectFromListViewModel vm)
        {
            InitializeComponent();
            WPFUtil.SetRevitAsOwner(this);
            Title = WindowLabel;
            lbList.Label = ListLabel;
            this.DataContext = vm;
            RegistryName = _registryName;
            WPFUtil.SetRevitAsOwner(this);
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, RegistryName);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, RegistryName, true);
            // Puts keyboard focus on the list as the window opens.
            lbList.Focus();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void lbList_MouseDoubleClickList(object sender, MouseButtonEventArgs e)
        {
            DialogResult = true;
            Close();
        }

    }
}
