/*
 * Dialog window over a CopyLinkViewModel, owned by the Revit window. OK, a tree double-click,
 * Select From Model and Remove Link all close it with DialogResult true, so only the two flags
 * tell the caller which one was used. Placement is loaded before the window shows and saved while
 * it closes.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Picks the model equipment a single-line item links to. The caller reads SelectFromModel and
    /// RemoveLink after OK to tell which button closed it.
    /// </summary>
    public partial class CopyLink : Window
    {
        public CopyLink(CopyLinkViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
        }

        public bool SelectFromModel { get; set; }
        public bool RemoveLink { get; set; }

        private void Button_OK_Click(object sender, RoutedEventArgs e) => DoOK();

        private void Button_SelectFromModel(object sender, RoutedEventArgs e)
        {
            // The flag is set before closing, so it can be read after ShowDialog returns.
            SelectFromModel = true;
            DoOK();
        }

        private void Button_RemoveLink(object sender, RoutedEventArgs e)
        {
            // Like SelectFromModel, this flag is what tells the caller which button closed the
            // dialog.
            RemoveLink = true;
            DoOK();
        }

        private void TreeList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => DoOK();

        private void DoOK()
        {
            DialogResult = true;
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
            // The tree's own placement is saved with the window's.
            treePanelList.SavePlacement();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The tree's placement is loaded once its controls exist.
            treePanelList.LoadPlacement();
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // SourceInitialized runs before the window is first shown, so the saved placement
            // takes effect without a visible jump.
            WPFUtil.LoadPlacement(this, "", true);
            treePanelList.Focus();
        }
    }
}
