/*
 * Exposes one note for editing, plus OK and Cancel commands that only set DialogResult and raise a
 * change notice for it. Note reads and writes go straight through to the EditNoteModel and raise
 * no change notice of their own.
 */
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public class EditNoteViewModel : ViewModelBase
    {
        /// <summary>
        /// Holds the note text; every read and write of Note goes to it.
        /// </summary>
        EditNoteModel m_model;
        public string Note
        {
            get { return m_model.Note; }
            set { m_model.Note = value; }
        }

        /// <summary>
        /// Backing value for TextBoxFocused, which raises a change notice on every set, even when
        /// the value is unchanged.
        /// </summary>
        bool textBoxEnabled { get; set; }
        public bool TextBoxFocused
        {
            get { return this.textBoxEnabled; }
            set
            {
                this.textBoxEnabled = value;
                RaisePropertyChanged("TextBoxFocused");
            }
        }

        private bool? _dialogResult;
        public bool? DialogResult
        {
            get { return _dialogResult; }
            set
            {
                _dialogResult = value;
                RaisePropertyChanged("DialogResult");
            }
        }

        ICommand _cmdOK;
        public ICommand CmdOK
        {
            get
            {
                if (_cmdOK == null)
                {
                    // Created on first read and reused afterwards; the command parameter is
                    // ignored.
                    _cmdOK = new RelayCommand(p => BtnOK());
                }
                return _cmdOK;
            }
        }

        private void BtnOK()
        {
            // Sets only the property; closing the window is left to whatever observes
            // DialogResult.
            DialogResult = true;
        }

        ICommand _cmdCancel;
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

        public EditNoteViewModel(EditNoteModel _model)
        {
            m_model = _model;
            // Set through the property rather than the field, so the change notice is raised with
            // true from construction.
            TextBoxFocused = true;
        }

    }

    }
