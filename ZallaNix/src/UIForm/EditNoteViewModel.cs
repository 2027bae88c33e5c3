/*
 * Exposes the model's note for binding, plus a focus flag and OK and Cancel commands. Each command
 * just sets DialogResult with change notification, which the view can use to close.
 */
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public class EditNoteViewModel : ViewModelBase
    {
        private EditNoteModel m_model;

        /// <summary>
        /// Writes straight through to the model without raising a change notification.
        /// </summary>
        public string Note
        {
            get
            {
                return m_model.Note;
            }

            set
            {
                m_model.Note = value;
            }
        }

        private bool textBoxEnabled { get; set; }

        public bool TextBoxFocused
        {
            get
            {
                return textBoxEnabled;
            }
            set
            {
                textBoxEnabled = value;
                RaisePropertyChanged("TextBoxFocused");
            }
        }

        private bool? _dialogResult;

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

        public EditNoteViewModel(EditNoteModel _model)
        {
            m_model = _model;
            // Set through the property so the view receives a change notification on open.
            TextBoxFocused = true;
        }

        private ICommand _cmdOK;
        private ICommand _cmdCancel;

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public ICommand CmdOK
        {
            get
            {
                if (_cmdOK == null)
                {
                    _cmdOK = new RelayCommand(p => BtnOK());
                }
                return _cmdOK;
            }
        }
        private void BtnOK()
        {
            DialogResult = true;
        }

        public ICommand CmdCancel
        {
            get
            {
                if (_cmdCancel == null)
                {
                    _cmdCancel = new RelayCommand(p => BtnCancel());
                }
                return _cmdCancel;
            }
        }
        private void BtnCancel()
        {
            DialogResult = false;
        }
    }
}
