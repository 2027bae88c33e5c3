/*
 * Backs the user options dialog. UserOptionsModel copies the stored customization path and two
 * flags on construction, the view model exposes them to bindings, and Save writes the copies back.
 * OneLineIgnoreScale is shown inverted, and McpReadOnly is shown as two opposite booleans. OK runs
 * a path check first: on success DialogResult becomes true, otherwise the view's focus callback is
 * invoked. The customization folder can be opened in the shell or chosen through a folder browser.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZallaNix.Customization;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// User options viewmodel.
    /// </summary>
    public class UserOptionsViewModel : ViewModelBase
    {
        public UserOptionsModel Model;

        public UserOptionsViewModel(UserOptionsModel m)
        {
            Model = m;
            OpenCustomizationPath_Click = new RelayCommand(OpenCustomizationPath);
            SelectCustomizationFolder_Click = new RelayCommand(SelectCustomizationFolder);
        }

        public ICommand OpenCustomizationPath_Click { get; set; }
        public void OpenCustomizationPath(object obj)
        {
            // Does nothing for a missing folder; otherwise the shell opens the folder path.
            if (Directory.Exists(CustomizationPath))
            {
                Process.Start(new ProcessStartInfo(CustomizationPath) { UseShellExecute = true });
            }
        }

        public ICommand SelectCustomizationFolder_Click { get; set; }
        public void SelectCustomizationFolder(object obj)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.SelectedPath = Model.CustomizationPath;

                var result = dlg.ShowDialog();
                // A cancelled dialog or a blank selection keeps the current path; the explicit
                // raise is needed because the property setter notifies nothing.
                if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.SelectedPath))
                {
                    CustomizationPath = dlg.SelectedPath;
                    RaisePropertyChanged(nameof(CustomizationPath));
                }
            }
        }

        private bool? _dialogResult = null;
        public bool? DialogResult
        {
            get => _dialogResult;
            set
            {
                _dialogResult = value;
                RaisePropertyChanged("DialogResult");
            }
        }

        public string CustomizationPath
        {
            get => Model.CustomizationPath;
            set => Model.CustomizationPath = value;
        }

        public bool IsWarnOneLineScalingCheck
        {
            // Inverted: checking the warning stores OneLineIgnoreScale false.
            get => !Model.OneLineIgnoreScale;
            set => Model.OneLineIgnoreScale = !value;
        }

        public bool IsMcpViewOnly
        {
            get => Model.McpReadOnly;
            set => Model.McpReadOnly = value;
        }

        /// <summary>
        /// Opposite of IsMcpViewOnly over the same flag, so setting either one flips the other.
        /// </summary>
        public bool IsMcpAllowChanges
        {
            get => !Model.McpReadOnly;
            set => Model.McpReadOnly = !value;
        }

        public Action FocusAndSelectTextBox { get; set; }

        /// <summary>
        /// Created lazily on first access and reused afterwards.
        /// </summary>
        RelayCommand _cmdOK; public ICommand CmdOK { get { if (_cmdOK == null) _cmdOK = new RelayCommand(p => OkClick()); return _cmdOK; } }

        private void OkClick()
        {
            if (CheckSavePath())
                DialogResult = true;
            else
                FocusAndSelectTextBox?.Invoke();
        }

        /// <summary>
        /// Folder under Program Files that CheckSavePath compares the chosen path against; picking
        /// it asks for confirmation.
        /// </summary>
        private static readonly string TargetDirectory =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DorleRa Software", "Electrical RT", "Customization");

        private bool CheckSavePath()
        {
            if (!Directory.Exists(CustomizationPath))
            {
                // A missing folder is rejected with an error message before any path comparison.
                DMUtil.MessageBoxError("Customization path does not exist.");
                return false;
            }

            // Both paths are made absolute and compared case-insensitively, so a relative or
            // differently cased spelling of the same folder still matches.
            string fullInDest = Path.GetFullPath(CustomizationPath);
            string fullSource = Path.GetFullPath(TargetDirectory);
            if (string.Equals(fullInDest, fullSource, StringComparison.OrdinalIgnoreCase))
            {
                int result = DMUtil.DoTaskDialog("Backup Customization Folder Selected",
                    "You selected the customization backup folder for ElectroBIM.\n\n" +
                    "The files in this folder will be modified when a new version of ElectroBIM is installed.\n\n" +
                    "Changes you make will not be saved.",
                    "Use this folder. Any changes made to customization files will be lost.",
                    "Choose a different folder. I want to be able to make changes to customization files.",
                    2, false);
                // Choice 2, "Choose a different folder", rejects the path; choice 1 or any other
                // result accepts it.
                if (result == 2)
                    return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Model.
    /// </summary>
    public class UserOptionsModel
    {
        private string _customizationPath;
        private bool _mcpReadOnly;
        private bool _oneLineIgnoreScale;

        public UserOptionsModel()
        {
            _customizationPath = UserOptions.CustomizationPath();
            _mcpReadOnly = UserOptions.McpReadOnly;
            _oneLineIgnoreScale = UserOptions.OneLineIgnoreScale;
        }

        public void Save()
        {
            // The path is written with DMUtil.RegPut, while the two flags go through the
            // UserOptions setters.
            DMUtil.RegPut("sCustomizationPath", _customizationPath);
            UserOptions.McpReadOnly = _mcpReadOnly;
            UserOptions.OneLineIgnoreScale = _oneLineIgnoreScale;
        }

        public bool HasChanges
        {
            get
            {
                // True when any of the three fields differs from its stored value; the grouping
                // works out the same as or-ing the three inequalities.
                return !(_customizationPath == UserOptions.CustomizationPath()
                    && _mcpReadOnly == UserOptions.McpReadOnly)
                    || !(_oneLineIgnoreScale == UserOptions.OneLineIgnoreScale);
            }
        }

        public bool OneLineIgnoreScale { get => _oneLineIgnoreScale; set => _oneLineIgnoreScale = value; }

        public string CustomizationPath
        {
            get => _customizationPath;
            set => _customizationPath = value;
        }

        public bool McpReadOnly { get => _mcpReadOnly; set => _mcpReadOnly = value; }
    }
}
