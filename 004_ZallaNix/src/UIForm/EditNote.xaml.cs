/*
 * Hosts the note editor with the given view model as DataContext and the Revit window as owner,
 * restoring its saved placement when the source is initialized and saving it on closing, both
 * under an empty key.
 */
using System.ComponentModel;
using System.Windows;

namespace ZallaNix.UIForm
{
    public partial class EditNoteView : Window
    {
        public EditNoteView(EditNoteViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, "");
        }

        private void Window_SourceInitialized(object sender, System.EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
        }
    }
}
