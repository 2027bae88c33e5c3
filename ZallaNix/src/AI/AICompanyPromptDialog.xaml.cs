/*
 * Edits a shared company prompt text file kept in the customization folder. The constructor reads
 * the file into the text box and remembers that text in _originalText. OK calls SaveCompanyPrompt,
 * which writes only when the text differs from that snapshot; if the file already exists, it first
 * copies it to a timestamped backup for this user and machine. Cancel closes without touching the
 * file. Window placement is restored on source initialization and saved on closing.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZallaNix.Customization;
using ZallaNix.UIForm;

namespace ZallaNix.AI
{
    public partial class AICompanyPromptDialog : Window
    {
        private const string CompanyPromptFileName = "company-ai-design-review.txt";
        private const int MaxBackups = 5;

        /// <summary>
        /// Set in LoadCompanyPrompt before any save; SaveCompanyPrompt and CreateBackup both read
        /// and write this path.
        /// </summary>
        private string _filePath;
        /// <summary>
        /// Holds the text as loaded, or empty when the file is missing or unreadable; it is
        /// compared against the box so unchanged saves are skipped.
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
                _filePath = System.IO.Path.Combine(UserOptions.CustomizationPath(), CompanyPromptFileName);
                if (File.Exists(_filePath))
                {
                    _originalText = File.ReadAllText(_filePath);
                    txtCompanyPrompt.Text = _originalText;
                }
                else
                {
                    // A missing file counts as empty, so closing with an empty box writes nothing
                    // and creates no file.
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
                // Null box text is treated as empty so it compares equal to a missing file's empty
                // snapshot.
                string newText = txtCompanyPrompt.Text ?? "";

                // Skip if nothing changed
                if (newText == _originalText) return;

                // Create backup before overwriting
                if (File.Exists(_filePath))
                {
                    CreateBackup();
                }

                File.WriteAllText(_filePath, newText);
            }
            catch (Exception ex)
            {
                DMUtil.MessageBox("Could not save company prompt: " + ex.Message);
            }
        }

        private void CreateBackup()
        {
            try
            {
                string dir = System.IO.Path.GetDirectoryName(_filePath);
                string user = System.Environment.UserName;
                string machine = System.Environment.MachineName;
                string baseName = System.IO.Path.GetFileNameWithoutExtension(CompanyPromptFileName);

                // Clean old backups for this user+machine, keep only 5
                string pattern = baseName + "." + user + "." + machine + ".";
                string[] existing = Directory.GetFiles(dir, pattern + "*.bak")
                    .OrderBy(f => File.GetLastWriteTime(f))
                    .ToArray();

                // Deletes the oldest until at most four remain, so the copy below brings the total
                // to at most five; for example, six old backups lose two, leaving four plus the
                // new one.
                while (existing.Length >= MaxBackups)
                {
                    File.Delete(existing[0]);
                    existing = existing.Skip(1).ToArray();
                }

                // The stamp has one-second resolution; two backups in the same second share a
                // name, and the copy overwrites the earlier one.
                string timestamp = System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string backupName = pattern + timestamp + ".bak";
                string backupPath = System.IO.Path.Combine(dir, backupName);
                File.Copy(_filePath, backupPath, true);
            }
            catch
            {
                // Backup is best-effort, don't block save
            }
        }

        private void Prompt_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb != null)
            {
                // Places the caret after the existing text when the box gains focus.
                tb.CaretIndex = tb.Text.Length;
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
