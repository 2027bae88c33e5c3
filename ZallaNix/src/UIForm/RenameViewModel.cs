/*
 * Validates a single name entered in the rename dialog. Each assignment to TextName optionally
 * narrows the value to its first regex match and then reruns validation, which records at most one
 * error (blank, duplicate or reserved) both in the error store and in ErrorText for display. OK is
 * enabled only while no errors are recorded, and it sets DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Input;
using ZallaNix.UIForm.Custom;

namespace ZallaNix.UIForm
{
    public class RenameViewModel : NotifyDataErrorInfoBase
    {
        private string _windowTitle;
        private bool _showWarning;
        private string _warningText;
        private string _errorText;
        private string _textName;
        private bool? _dialogResult;

        public RenameViewModel(string windowTitle, string textValue, IList<string> duplicates = null, string warning = "", string regex = "", string reservedName = null, string reservedMessage = null)
        {
            WindowTitle = string.IsNullOrEmpty(windowTitle) ? "Rename" : windowTitle;
            DuplicateList = duplicates ?? new List<string>();
            RegExPattern = regex;
            ReservedName = reservedName;
            ReservedMessage = string.IsNullOrEmpty(reservedMessage) ? "That name is not allowed." : reservedMessage;
            // Set after the pattern, duplicate list and reserved name, so that the first
            // validation runs against all of them.
            TextName = textValue;
            WarningText = warning;
        }

        public string WindowTitle
        {
            get => _windowTitle;
            set
            {
                _windowTitle = value;
                RaisePropertyChanged(nameof(WindowTitle));
            }
        }

        public bool ShowWarning
        {
            get => _showWarning;
            set
            {
                _showWarning = value;
                RaisePropertyChanged(nameof(ShowWarning));
            }
        }

        public string WarningText
        {
            get => _warningText;
            set
            {
                _warningText = value;
                // Derived from the text, so any empty or null warning hides the warning area.
                ShowWarning = !string.IsNullOrEmpty(_warningText);
                RaisePropertyChanged(nameof(WarningText));
            }
        }

        public string ErrorText
        {
            get => _errorText;
            set
            {
                _errorText = value;
                RaisePropertyChanged(nameof(ErrorText));
                // ShowError is computed from _errorText, so its change has to be raised here.
                RaisePropertyChanged(nameof(ShowError));
            }
        }

        public bool ShowError => !string.IsNullOrEmpty(_errorText);

        public string TextName
        {
            get => _textName;
            set
            {
                // Keeps only the first match when one exists. For example, a pattern of [A-Z]+
                // applied to AB-12 stores AB, while input with no match is stored unchanged.
                if (!string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(RegExPattern))
                {
                    var match = Regex.Match(value, RegExPattern);
                    _textName = match.Success ? match.Value : value;
                }
                else
                {
                    _textName = value;
                }
                ValidateTextName();
                RaisePropertyChanged(nameof(TextName));
            }
        }

        private string RegExPattern { get; }
        private IList<string> DuplicateList { get; }
        private string ReservedName { get; }
        private string ReservedMessage { get; }

        public bool? DialogResult
        {
            get => _dialogResult;
            set
            {
                _dialogResult = value;
                RaisePropertyChanged(nameof(DialogResult));
            }
        }

        private bool _nameFocus = true;
        public bool NameFocus
        {
            get => _nameFocus;
            set
            {
                _nameFocus = value;
                RaisePropertyChanged(nameof(NameFocus));
            }
        }

        private ICommand _okCommand;
        public ICommand OkCommand => _okCommand ?? (_okCommand = new RelayCommand(_ => Confirm(), _ => CanConfirm()));

        private void Confirm() => DialogResult = true;

        private bool CanConfirm() => !HasErrors;

        private void ValidateTextName()
        {
            // Cleared first so that only the latest problem stays recorded.
            ClearErrors(nameof(TextName));
            string error = null;

            // Whitespace-only input counts as blank.
            if (string.IsNullOrWhiteSpace(TextName))
            {
                error = "Field cannot be blank.";
            }
            else if (DuplicateListContains(TextName))
            {
                error = "That name already exists.";
            }
            else if (!string.IsNullOrEmpty(ReservedName) && string.Equals(ReservedName, TextName.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                error = ReservedMessage;
            }

            if (error != null)
            {
                AddError(nameof(TextName), error);
            }

            ErrorText = error;
        }

        private bool DuplicateListContains(string name)
        {
            // The constructor substitutes an empty list for null, so in practice this guard never
            // returns here.
            if (DuplicateList == null) return false;
            foreach (var dup in DuplicateList)
            {
                if (string.Equals(dup, name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
