/*
 * Edits the per-document project prompt stored in the Revit document's info under the key shared
 * with the export dialog. The prompt is loaded at construction, written back and saved on OK, and
 * left untouched on Cancel. Save failures are shown to the user in a message box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using ZallaNix.UIForm;

namespace ZallaNix.AI
{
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
                DMElementInfo info = ElementInfo.GetDocumentInfo(_doc);
                string saved = info.GetString(ProjectPromptKey);
                // A missing or empty stored value keeps the box as it is; lookup errors on first
                // use are swallowed below.
                if (!string.IsNullOrEmpty(saved))
                {
                    txtProjectPrompt.Text = saved;
                }
            }
            catch
            {
                // First use - no saved prompt
            }
        }

        private void SaveProjectPrompt()
        {
            try
            {
                DMElementInfo info = ElementInfo.GetDocumentInfo(_doc);
                // Null text is stored as empty, so clearing the box stores an empty value, which
                // loading treats as no prompt.
                info.SetString(ProjectPromptKey, txtProjectPrompt.Text ?? "");
                info.Save();
            }
            catch (Exception ex)
            {
                DMUtil.MessageBox("Could not save project prompt: " + ex.Message);
            }
        }

        private void Prompt_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb != null)
            {
                tb.CaretIndex = tb.Text.Length;
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            SaveProjectPrompt();
            // DialogResult is set to true even when the save failed and was reported.
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, "");
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
            txtProjectPrompt.Focus();
        }
    }
}
