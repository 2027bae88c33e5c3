/*
 * Window that binds the note view model and calls WPFUtil.SetRevitAsOwner. It restores its saved
 * placement when the source initializes and saves placement when closing, both under an empty key.
 */
using System;
using System.Windows;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for EditNoteView.xaml
    /// </summary>
    public partial class EditNoteView : Window
    {
        public EditNoteView(EditNoteViewModel vm)
        {
            InitializeComponent();

            this.DataContext = vm;

            WPFUtil.SetRevitAsOwner(this);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, "");
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
        }
    }
}
