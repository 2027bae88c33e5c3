/*
 * Hosts the rename dialog: it builds a RenameViewModel from the constructor's arguments as the
 * data context, makes Revit the owner, focuses the text box with its text selected on load, and
 * restores and saves window placement.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace ZallaNix.UIForm
{
    public partial class RenameView : Window
    {
        public RenameView(string title = "Rename", string initialText = "", IList<string> duplicates = null, string warning = "", string regex = "", string reservedName = null, string reservedMessage = null)
        {
            InitializeComponent();
            DataContext = new RenameViewModel(title, initialText, duplicates, warning, regex, reservedName, reservedMessage);
            WPFUtil.SetRevitAsOwner(this);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DescriptionBox.Focus();
            DescriptionBox.SelectAll();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
        }

        /// <summary>
        /// SourceInitialized fires before the window is first shown, so the restored placement
        /// applies from the start.
        /// </summary>
        private void Window_SourceInitialized(object sender, System.EventArgs e)
        {
            WPFUtil.LoadPlacement(this);
        }
    }
}
