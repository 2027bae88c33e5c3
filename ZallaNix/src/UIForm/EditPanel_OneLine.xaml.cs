/*
 * A window that shows a PanelEditViewModel and owns itself to Revit. The window's size and
 * position are saved on closing and restored on source initialization. After its first load, it
 * asks the view model to check for the single-line graphic once the dispatcher goes idle.
 */
using Autodesk.Revit.DB;

using ZallaNix.Utilities.Extensions;

using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;


using ZallaNix;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for EditPanel_OneLine.xaml
    /// </summary>
    public partial class EditPanel_OneLine : Window
    {
        public EditPanel_OneLine(PanelEditViewModel vm)
        {
            InitializeComponent();

            #region Based on UserInput Window Pattern

            // hybrid original and new pattern
            this.DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
            Loaded += Window_Loaded;
            #endregion

        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Detaching first makes the handler run once, so a later Loaded event cannot queue the
            // check again.
            Loaded -= Window_Loaded;

            // If the DataContext is not a PanelEditViewModel, nothing is queued.
            if (DataContext is PanelEditViewModel vm)
            {
                // important to use this.Dispatcher
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    vm.CheckIfSingleLineGraphicExists();
                }), DispatcherPriority.ApplicationIdle);
            }
        }


    }

    
}
