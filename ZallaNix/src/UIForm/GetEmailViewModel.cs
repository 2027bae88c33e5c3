/*
 * Bindable email field that records validation errors and offers an OK command. Every assignment
 * to Email validates it again. CmdOK is enabled only while the text is not empty and no error is
 * recorded. Running CmdOK sets DialogResult and raises a change for whoever observes that
 * property.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Input;
using ZallaNix.UIForm.Custom;

namespace ZallaNix.UIForm
{
    public class GetEmailViewModel : NotifyDataErrorInfoBase
    {
        private String _email;
        const string EmailRegex = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";

        private ICommand _cmdOK;
        private bool? _dialogResult = null;

        public GetEmailViewModel()
        {
        }

        public bool? DialogResult
        {
            get
            {
                return _dialogResult;
            }
            set
            {
                _dialogResult = value;
                RaisePropertyChanged("DialogResult");
            }
        }

        public string Email
        {
            get
            {
                return _email;
            }
            set
            {
                _email = value;
                RaisePropertyChanged("Email");

                ValidateEmail();
            }
        }

        public ICommand CmdOK
        {
            get
            {
                // The command is created on first read and reused afterwards.
                if (_cmdOK == null)
                {
                    _cmdOK = new RelayCommand(p => OkClick(), f => CanOkClick());
                }
                return _cmdOK;
            }
        }

        private void OkClick()
        {
            DialogResult = true;
        }

        private void ValidateEmail()
        {
            // Empty text skips validation, so an error recorded for an earlier value stays in
            // place; CanOkClick still refuses empty text through its own check.
            if (!string.IsNullOrEmpty(_email))
            {
                if (!Regex.IsMatch(_email, EmailRegex))
                {
                    AddError("Email", "Invalid email address");
                }
                else
                {
                    ClearErrors("Email");
                }
            }
        }

        private bool CanOkClick()
        {
            return !string.IsNullOrEmpty(_email) && !HasErrors;
        }
    }
}
