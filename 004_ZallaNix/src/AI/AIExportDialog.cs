/*
 * Collects the options for an AI design review export: which of the system, company and project
 * prompts to include, plus the company and project prompt texts. Checkbox states are read from and
 * written to stored settings, and each defaults to on. The company prompt is read from the same
 * customization file the company prompt dialog edits. The project prompt comes from the document's
 * element info under the key the project prompt dialog also uses. On OK the public properties are
 * filled and the project prompt and checkboxes are persisted; company prompt edits are returned to
 * the caller but never written back to the file.
 */
using ZallaNix.Customization;
using ZallaNix.UIForm;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace ZallaNix.AI
{
    /// <summary>
    /// Prompt editor for AI Design Review export.
    /// Shows prompt checkboxes, company prompt (editable), and project prompt (editable).
    /// OK persists project prompt + checkbox state.
    /// </summary>
    public partial class AIExportDialog : Window
    {
        /// <summary>
        /// Matches the file name in AICompanyPromptDialog, so both dialogs read the same prompt.
        /// </summary>
        private const string CompanyPromptFileName = "company-ai-design-review.txt";
        /// <summary>
        /// Same key as in AIProjectPromptDialog, so an edit made in either dialog is seen by the
        /// other.
        /// </summary>
        private const string ProjectPromptKey = "sAIDesignReviewProjectPrompt";

        // Registry keys for remembering checkbox state
        private const string IncludeSystemPromptRegKey = "bAIExportIncludeSystemPrompt";
        private const string IncludeCompanyPromptRegKey = "bAIExportIncludeCompanyPrompt";
        private const string IncludeProjectPromptRegKey = "bAIExportIncludeProjectPrompt";

        /// <summary>
        /// Revit document whose element info holds the project prompt.
        /// </summary>
        private Document _doc;

        /// <summary>Whether the user checked "Include system prompt"</summary>
        public bool IncludeSystemPrompt { get; private set; }

        /// <summary>Whether the user checked "Include company prompt"</summary>
        public bool IncludeCompanyPrompt { get; private set; }

        /// <summary>Whether the user checked "Include project prompt"</summary>
        public bool IncludeProjectPrompt { get; private set; }

        /// <summary>The (possibly edited) company prompt text</summary>
        public string CompanyPrompt { get; private set; }

        /// <summary>The (possibly edited) project prompt text</summary>
        public string ProjectPrompt { get; private set; }

        /// <summary>
        /// The result properties stay at their defaults (false and null) until OK is pressed, so
        /// callers should check DialogResult before reading them.
        /// </summary>
        public AIExportDialog(Document doc)
        {
            InitializeComponent();
            _doc = doc;
            WPFUtil.SetRevitAsOwner(this);
            LoadCheckboxes();
            LoadCompanyPrompt();
            LoadProjectPrompt();
        }

        private void LoadCheckboxes()
        {
            // When no stored value exists, each option starts checked.
            chkIncludeSystemPrompt.IsChecked = DMUtil.RegGetBool(IncludeSystemPromptRegKey, true);
            chkIncludeCompanyPrompt.IsChecked = DMUtil.RegGetBool(IncludeCompanyPromptRegKey, true);
            chkIncludeProjectPrompt.IsChecked = DMUtil.RegGetBool(IncludeProjectPromptRegKey, true);
        }

        private void SaveCheckboxes()
        {
            // An indeterminate (null) checkbox state is stored as false.
            DMUtil.RegPut(IncludeSystemPromptRegKey, chkIncludeSystemPrompt.IsChecked ?? false);
            DMUtil.RegPut(IncludeCompanyPromptRegKey, chkIncludeCompanyPrompt.IsChecked ?? false);
            DMUtil.RegPut(IncludeProjectPromptRegKey, chkIncludeProjectPrompt.IsChecked ?? false);
        }

        private void LoadCompanyPrompt()
        {
            try
            {
                string filePath = Path.Combine(UserOptions.CustomizationPath(), CompanyPromptFileName);
                if (File.Exists(filePath))
                {
                    // Load only: this dialog never writes the company file, so edits made here
                    // last only for this export, through CompanyPrompt.
                    txtCompanyPrompt.Text = File.ReadAllText(filePath);
                }
            }
            catch { }
        }

        private void LoadProjectPrompt()
        {
            try
            {
                DMElementInfo docInfo = ElementInfo.GetDocumentInfo(_doc);
                string saved = docInfo.GetString(ProjectPromptKey);
                // A null or empty stored value leaves the text box at its designed default.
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
                // Errors here are swallowed without notice, while AIProjectPromptDialog shows a
                // message for the same failure.
                docInfo.SetString(ProjectPromptKey, txtProjectPrompt.Text ?? "");
                docInfo.Save();
            }
            catch { }
        }

        private void Prompt_GotFocus(object sender, RoutedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                textBox.CaretIndex = textBox.Text.Length;
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // The values are captured from the controls before anything is persisted, so the
            // caller gets them even if a save below fails.
            IncludeSystemPrompt = chkIncludeSystemPrompt.IsChecked ?? false;
            IncludeCompanyPrompt = chkIncludeCompanyPrompt.IsChecked ?? false;
            IncludeProjectPrompt = chkIncludeProjectPrompt.IsChecked ?? false;
            CompanyPrompt = txtCompanyPrompt.Text ?? "";
            ProjectPrompt = txtProjectPrompt.Text ?? "";
            SaveProjectPrompt();
            SaveCheckboxes();
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel persists nothing and leaves the result properties unset.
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
            WPFUtil.LoadPlacement(this);
            // Focus goes to the company prompt box, and Prompt_GotFocus then moves the caret to
            // the end of its text.
            txtCompanyPrompt.Focus();
        }
    }
}
