/*
 * Code-behind for a graphic-choice dialog driven by a ChangeFamilyViewModel. It forwards the view
 * model's GraphicSelected event to the model on the dispatcher, after releasing mouse capture.
 * Once loading is done and the UI is idle, it calls the model's OnLoaded. It saves and restores
 * the placement of the window and the graphics grid under the model's PlacementKey, and its close
 * callback marks DialogResult true.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for OLD_ChangeFamily.xaml
    /// </summary>
    public partial class OLD_ChangeFamily : Window
    {
        public OLD_ChangeFamily(ChangeFamilyViewModel vm)
        {
            InitializeComponent();
            this.DataContext = vm;

            // The handler stays attached for the window's lifetime; it is never removed here.
            vm.GraphicSelected += Vm_GraphicSelected;

            if (vm.CloseAction == null)
                vm.CloseAction = () => Button_OK_Click();

            WPFUtil.SetRevitAsOwner(this);
        }

        void Vm_GraphicSelected(GraphicChoiceVM graphic)
        {
            // Mouse.Capture seems like it messes up the scrollbar so we want to release it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Mouse.Capture(null);
                (this.DataContext as ChangeFamilyViewModel)?.Model.OnGraphicSelected(graphic);
                Activate();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// An empty key is used when DataContext is not a ChangeFamilyViewModel or the key is null,
        /// so the placement calls always receive a string.
        /// </summary>
        string PlacementName => (DataContext as ChangeFamilyViewModel)?.Model.PlacementKey ?? "";

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, PlacementName);
            WPFUtil.SavePlacement(GraphicsGrid, PlacementName);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WPFUtil.LoadPlacement(GraphicsGrid, PlacementName);
            // ApplicationIdle runs OnLoaded only after the window has finished loading and
            // rendering and the dispatcher has no pending higher-priority work.
            if (DataContext is ChangeFamilyViewModel vm)
                Dispatcher.BeginInvoke(new Action(() => { vm.Model.OnLoaded(); }), DispatcherPriority.ApplicationIdle);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, PlacementName, true);
            EquipmentType.Focus();
        }

        private void Button_OK_Click()
        {
            DialogResult = true;
            this.Close();
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
