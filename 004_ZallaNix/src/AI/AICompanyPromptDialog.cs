/*
 * Edits the company-wide AI design review prompt, which is kept as a text file in the
 * customization folder. The constructor loads the file into the text box and remembers its
 * contents. On OK the text is written back only when it differs; before that, the old file is
 * copied to a timestamped backup for this user and machine, and older backups with that prefix are
 * pruned. Cancel discards edits. Window placement is saved on close and restored at source
 * initialization.
 */
using ZallaNix.Customization;
using ZallaNix.UIForm;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.AI
{
    /// <summary>
    /// Window for editing the company AI Review prompt (company-ai-design-review.txt).
    /// File-based: stored in the customization folder.
    /// </summary>
    public partial class AICompanyPromptDialog : Window
    {
        private const string CompanyPromptFileName = "company-ai-design-review.txt";
        private const int MaxBackups = 5;
        /// <summary>
        /// Set in LoadCompanyPrompt and reused by SaveCompanyPrompt and CreateBackup, so loading
        /// has to run before either of them.
        /// </summary>
        private string _filePath;
        /// <summary>
        /// Text as last read from disk, or empty when the file is absent or reading throws;
        /// SaveCompanyPrompt compares against it to skip unchanged writes.
        /// </summary>
        private string _originalText;

        public AICompanyPromptDialog()
        {
            InitializeComponent();
            WPFUtil.SetRevitAsOwner(this);
            LoadCompanyPrompt();
        }

        private void LoadCompanyPrompt()
        {
            try
            {
                _filePath = Path.Combine(UserOptions.CustomizationPath(), CompanyPromptFileName);
                // A missing file leaves the text box at its designed content and counts as empty,
                // so pressing OK with a blank box writes no file.
                if (File.Exists(_filePath))
                {
                    _originalText = File.ReadAllText(_filePath);
                    txtCompanyPrompt.Text = _originalText;
                }
                else
                {
                    _originalText = "";
                }
            }
            catch
            {
                _originalText = "";
            }
        }

        private void SaveCompanyPrompt()
        {
            try
            {
                string newText = txtCompanyPrompt.Text ?? "";
                // Only save if content actually changed
                if (newText == _originalText) return;

                // Backup the old file before overwriting
                if (File.Exists(_filePath))
                {
                    // CreateBackup swallows its own errors, so the write below still happens even
                    // when no backup could be made.
                    CreateBackup();
                }

                File.WriteAllText(_filePath, newText);
            }
            catch (Exception ex)
            {
                // The dialog still closes with DialogResult true after this message, because
                // BtnOk_Click does not check whether the save worked.
                DMUtil.MessageBox("Could not save company prompt: " + ex.Message);
            }
        }

        private void CreateBackup()
        {
            try
            {
                string dir = Path.GetDirectoryName(_filePath);
                string username = Environment.UserName;
                string computername = Environment.MachineName;
                string baseName = Path.GetFileNameWithoutExtension(CompanyPromptFileName);

                // Backup filename: company-ai-design-review.USERNAME.COMPUTERNAME.YYYYMMDD_HHMMSS.bak
                string backupPrefix = $"{baseName}.{username}.{computername}.";
                // The timestamp has second resolution; two saves in the same second give the same
                // name, and the overwrite flag on File.Copy replaces the earlier backup.
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string backupName = backupPrefix + timestamp + ".bak";
                string backupPath = Path.Combine(dir, backupName);

                // Rotate old backups: keep only MaxBackups
                string[] existingBackups = Directory.GetFiles(dir, backupPrefix + "*.bak")
                    .OrderBy(f => File.GetLastWriteTime(f))
                    .ToArray();
                // Only backups with this user and machine prefix are counted, oldest write time
                // first. Deleting until fewer than MaxBackups remain leaves room for the new copy:
                // with 5 existing backups, the oldest is removed, and the copy brings the count
                // back to 5.
                while (existingBackups.Length >= MaxBackups)
                {
                    File.Delete(existingBackups[0]);
                    existingBackups = existingBackups.Skip(1).ToArray();
                }

                File.Copy(_filePath, backupPath, true);
            }
            catch { }
        }

        private void Prompt_GotFocus(object sender, RoutedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                // Moves the caret to the end so typing continues after the existing prompt instead
                // of at its start.
                textBox.CaretIndex = textBox.Text.Length;
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            SaveCompanyPrompt();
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
            WPFUtil.LoadPlacement(this);
            txtCompanyPrompt.Focus();
        }
    }
}
