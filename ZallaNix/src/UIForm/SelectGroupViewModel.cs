/*
 * Holds the group names offered by the picker and the chosen one, which callers read from the data
 * context after the dialog closes. The first name is preselected, and OK, enabled only while a
 * non-empty name is selected, sets DialogResult to true.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public class SelectGroupViewModel : ViewModelBase
    {
        private ObservableCollection<string> _groupNames;
        private string _selectedGroup;
        private bool? _dialogResult;

        public SelectGroupViewModel(IEnumerable<string> groupNames)
        {
            GroupNames = new ObservableCollection<string>(groupNames);
            // A null groupNames makes the collection constructor throw, so only the empty case
            // matters here. An empty list leaves SelectedGroup null, which keeps OK disabled.
            if (GroupNames != null && GroupNames.Count > 0)
            {
                SelectedGroup = GroupNames[0];
            }
        }

        public ObservableCollection<string> GroupNames
        {
            get
            {
                return _groupNames;
            }
            set
            {
                _groupNames = value;
                RaisePropertyChanged("GroupNames");
            }
        }

        public string SelectedGroup
        {
            get
            {
                return _selectedGroup;
            }
            set
            {
                _selectedGroup = value;
                RaisePropertyChanged("SelectedGroup");
            }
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

        private ICommand _okCommand;

        public ICommand OkCommand
        {
            get
            {
                if (_okCommand == null)
                {
                    _okCommand = new RelayCommand(a => DoOkCommand(), a => CanOkCommand());
                }
                return _okCommand;
            }
        }

        private void DoOkCommand()
        {
            DialogResult = true;            
        }

        private bool CanOkCommand()
        {
            return !string.IsNullOrEmpty(SelectedGroup);
        }
    }
}
