/*
 * Holds the email text for binding and validates it through NotifyDataErrorInfoBase on every
 * change. CmdOK is enabled only while the text is non-empty and no errors are recorded, and
 * running it sets DialogResult to true with a change notification.
 */
using System.Windows.Input;
using System.Text.RegularExpressions;
using ZallaNix.UIForm.Custom;

namespace ZallaNix.UIForm
{
    public class GetEmailViewModel : NotifyDataErrorInfoBase
    {
        private string _email;
        private const string EmailRegex = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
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

        /// <summary>
        /// Created on first read and reused after that; CanOkClick is its enable test.
        /// </summary>
        public ICommand CmdOK
        {
            get
            {
                if (_cmdOK == null)
                {
                    _cmdOK = new RelayCommand(
                        p => OkClick(),
                        f => CanOkClick());
                }

                return _cmdOK;
            }
        }

        void OkClick()
        {
            this.DialogResult = true;
        }

        void ValidateEmail()
        {
            // Empty text neither adds nor clears an error, so an earlier error stays recorded; OK
            // is still blocked, because CanOkClick also requires non-empty text.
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
