/*
 * Hosts an EditInstanceViewModel as its data context, sets the Revit window as owner and keeps its
 * placement between openings. Once loaded, it asks the view model to check for a single-line
 * graphic.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using static ZallaNix.OneLineDiagram;
using ZallaNix.Utilities.Extensions;
using ListBox = System.Windows.Controls.ListBox;
using Path = System.IO.Path;
using File = System.IO.File;
using UserControl = System.Windows.Controls.UserControl;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for EditInstance_OneLine.xaml
    /// </summary>
    public partial class EditInstance_OneLine : Window
    {


        public EditInstance_OneLine(EditInstanceViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
            Loaded += Window_Loaded;
        }



        /// <summary>
        /// Saves placement here; it is restored in SourceInitialized, which WPF raises before the
        /// window is first shown.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, "");
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing makes this run only once. ApplicationIdle defers the check until the
            // window has finished loading.
            Loaded -= Window_Loaded;
            if (DataContext is EditInstanceViewModel vm)
            {
                Dispatcher.BeginInvoke(new Action(() => { vm.CheckIfSingleLineGraphicExists(); }), DispatcherPriority.ApplicationIdle);
            }
        }
    }
}
