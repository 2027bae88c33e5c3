/*
 * Collects export options for an AI design review of a Revit document: three include flags, the
 * company prompt and the project prompt. Flags start from stored values that default to checked.
 * The company prompt is read from the shared customization file, and the project prompt from the
 * document's info under the same key the project prompt dialog uses. On OK the values are copied
 * into the public properties, then the project prompt and flags are saved; the company prompt file
 * is never written here, so edits to it reach the caller only through CompanyPrompt.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using ZallaNix.Customization;
using ZallaNix.UIForm;

namespace ZallaNix.AI
{
    public partial class AIExportDialog : Window
    {
        private const string CompanyPromptFileName = "company-ai-design-review.txt";
        private const string ProjectPromptKey = "sAIDesignReviewProjectPrompt";
        private const string IncludeSystemPromptRegKey = "bAIExportIncludeSystemPrompt";
        private const string IncludeCompanyPromptRegKey = "bAIExportIncludeCompanyPrompt";
        private const string IncludeProjectPromptRegKey = "bAIExportIncludeProjectPrompt";

        private Document _doc;

        /// <summary>
        /// These properties are assigned only in BtnOk_Click, so after Cancel they keep their
        /// defaults of false and null.
        /// </summary>
        public bool IncludeSystemPrompt { get; private set; }
        public bool IncludeCompanyPrompt { get; private set; }
        public bool IncludeProjectPrompt { get; private set; }
        public string CompanyPrompt { get; private set; }
        public string ProjectPrompt { get; private set; }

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
            // Each flag defaults to true when nothing has been stored yet.
            chkIncludeSystemPrompt.IsChecked = DMUtil.RegGetBool(IncludeSystemPromptRegKey, true);
            chkIncludeCompanyPrompt.IsChecked = DMUtil.RegGetBool(IncludeCompanyPromptRegKey, true);
            chkIncludeProjectPrompt.IsChecked = DMUtil.RegGetBool(IncludeProjectPromptRegKey, true);
        }

        private void SaveCheckboxes()
        {
            // IsChecked is a nullable bool, so an indeterminate or null state is saved as false.
            DMUtil.RegPut(IncludeSystemPromptRegKey, chkIncludeSystemPrompt.IsChecked == true);
            DMUtil.RegPut(IncludeCompanyPromptRegKey, chkIncludeCompanyPrompt.IsChecked == true);
            DMUtil.RegPut(IncludeProjectPromptRegKey, chkIncludeProjectPrompt.IsChecked == true);
        }

        private void LoadCompanyPrompt()
        {
            try
            {
                string promptPath = System.IO.Path.Combine(UserOptions.CustomizationPath(), CompanyPromptFileName);
                if (File.Exists(promptPath))
                {
                    // A missing or unreadable file leaves the box unchanged.
                    txtCompanyPrompt.Text = File.ReadAllText(promptPath);
                }
            }
            catch
            {
                // Ignore
            }
        }

        private void LoadProjectPrompt()
        {
            try
            {
                DMElementInfo info = ElementInfo.GetDocumentInfo(_doc);
                string saved = info.GetString(ProjectPromptKey);
                // An empty stored value also leaves the box unchanged.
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
                info.SetString(ProjectPromptKey, txtProjectPrompt.Text ?? "");
                // Failures are ignored here, unlike in the project prompt dialog, which reports
                // them to the user.
                info.Save();
            }
            catch
            {
                // Ignore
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
            IncludeSystemPrompt = chkIncludeSystemPrompt.IsChecked == true;
            IncludeCompanyPrompt = chkIncludeCompanyPrompt.IsChecked == true;
            IncludeProjectPrompt = chkIncludeProjectPrompt.IsChecked == true;
            // Values are captured before the saves, so the caller receives them even if saving
            // fails.
            CompanyPrompt = txtCompanyPrompt.Text ?? "";
            ProjectPrompt = txtProjectPrompt.Text ?? "";
            SaveProjectPrompt();
            SaveCheckboxes();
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
            txtCompanyPrompt.Focus();
        }
    }
}
