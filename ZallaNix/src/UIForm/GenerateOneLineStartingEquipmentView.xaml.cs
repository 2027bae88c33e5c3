/*
 * A dialog window bound to GenerateOneLineStartingEquipmentViewModel. Every close path ends in
 * OnOkay, including the view model's commands through CloseAction and a double-click in the tree.
 * The caller reads Model.Reason to learn which button was used. The window's placement and the
 * tree list's placement are saved on closing and restored on startup.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;


using ZallaNix;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Make sure to add everything to xml file as well.
    /// </summary>
    public partial class GenerateOneLineStartingEquipmentView : Window
    {
        public GenerateOneLineStartingEquipmentView(GenerateOneLineStartingEquipmentViewModel vm)
        {
            InitializeComponent();

            // A CloseAction already set by the caller is kept; only a missing one is wired to this
            // window.
            if (vm.CloseAction == null)
            {
                vm.CloseAction = new Action(() => OnOkay());
            }
            DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
        }

        private void OnOkay()
        {
            // This result only says the dialog ended normally; which button closed it is carried
            // in Model.Reason.
            this.DialogResult = true;
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
            treePanelList.SavePlacement();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            treePanelList.LoadPlacement();
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this);
        }

        /// <summary>
        /// A double-click does not set Model.Reason, so it keeps its earlier value. On a fresh
        /// model that value is Okay.
        /// </summary>
        void TreeList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OnOkay();
        }

    }
}
