/*
 * Edits the project-level AI design review prompt, which is stored in the Revit document's element
 * info under the same key the export dialog reads. The text is loaded in the constructor and
 * written back only on OK, and save errors are shown to the user. Cancel leaves the stored value
 * untouched.
 */
using ZallaNix.UIForm;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace ZallaNix.AI
{
    /// <summary>
    /// Window for editing the project AI Review prompt.
    /// Stored in the project document via ElementInfo.
    /// </summary>
    public partial class AIProjectPromptDialog : Window
    {
        private const string ProjectPromptKey = "sAIDesignReviewProjectPrompt";
        private Document _doc;

        public AIProjectPromptDialog(Document doc)
        {
            InitializeComponent();
            _doc = doc;
            WPFUtil.SetRevitAsOwner(this);
            LoadProjectPrompt();
        }

        private void LoadProjectPrompt()
        {
            try
            {
                DMElementInfo docInfo = ElementInfo.GetDocumentInfo(_doc);
                string saved = docInfo.GetString(ProjectPromptKey);
                // A null or empty stored value leaves the designed default text in place.
                if (!string.IsNullOrEmpty(saved))
                {
                    txtProjectPrompt.Text = saved;
                }
            }
            catch { }
        }

        private void SaveProjectPrompt()
        {
            try
            {
                DMElementInfo docInfo = ElementInfo.GetDocumentInfo(_doc);
                // Written on every OK, whether or not the text changed; an empty box stores an
                // empty string, which clears the prompt.
                docInfo.SetString(ProjectPromptKey, txtProjectPrompt.Text ?? "");
                docInfo.Save();
            }
            catch (Exception ex)
            {
                // The dialog still closes with DialogResult true after this message.
                DMUtil.MessageBox("Could not save project prompt: " + ex.Message);
            }
        }

        private void Prompt_GotFocus(object sender, RoutedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                // Moves the caret to the end so typing continues after the existing prompt.
                textBox.CaretIndex = textBox.Text.Length;
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            SaveProjectPrompt();
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Runs on both OK and Cancel, since each ends in Close.
            WPFUtil.SavePlacement(this);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // Restores the saved placement before the window is shown, then focuses the prompt
            // box, which triggers the caret move.
            WPFUtil.LoadPlacement(this);
            txtProjectPrompt.Focus();
        }
    }
}
