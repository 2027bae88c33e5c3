using System;

using System.Windows.Controls;
using System.Windows.Threading;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using OneLineDiagram;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for EditInstance_OneLine.xaml
    /// </summary>
    public partial class EditInstance_OneLine : System.Windows.Window
    {
        public EditInstance_OneLine(EditInstanceViewModel vm)
        {
            InitializeComponent();
            // Any view model of another type is skipped silently in Window_Loaded.
            this.DataContext = vm; // This viewmodel is shared with the _Equipment family tab which includes the single
                                   // line graphic. However the handling of OCP, FeederId and Schedule are not shared.
                                   // The handling of Phasing, PoleCircuited are not shared.
            this.SetRevitAsOwner();
            this.Loaded += Window_Loaded;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.SavePlacement();
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            this.LoadPlacement();
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Detach event to avoid repeated execution of this method
            this.Loaded -= Window_Loaded;
            var vm = this.DataContext as EditInstanceViewModel;
            if (vm == null) return;

            // Defer the check until the application is idle so the layout is complete
            this.Dispatcher.BeginInvoke(() => vm.CheckIfSingleLineGraphicExists(),
                                        DispatcherPriority.ApplicationIdle);
        }
    }

}
