/*
 * Holds the group name, title and dialog result for the new-group dialog and validates the name in
 * one of two ways. With a list of existing names, every assignment to GroupName clears and re-adds
 * errors; with a check function, the name is tested only when OK runs. OK sets DialogResult to
 * true only when both the check and the stored errors pass, and otherwise moves focus back to the
 * name field.
 */
using ZallaNix.UIForm.Custom;
using ZallaNix.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public class NewGroupViewModel : NotifyDataErrorInfoBase
    {
        private ICommand _cmdOK;

        public string GroupNameLabel { get; set; } = "Group Name:";

        public NewGroupViewModel(string title, Func<string, bool> checkFunc, string initName)
        {
            this.title = title;
            this.checkFunc = checkFunc;
            // The backing field is set directly, so the initial name is not validated in this
            // mode.
            groupName = initName;
            GroupNameIsFocused = true;
        }

        public NewGroupViewModel(string title, List<string> names, string initName)
        {
            _names = names;
            this.title = title;
            // Going through the property validates the initial name against the list straight
            // away.
            GroupName = initName;
            GroupNameIsFocused = true;
        }

        private Func<string, bool> checkFunc { get; set; }
        private string groupName { get; set; }

        private List<string> _names { get; set; }

        public string GroupName
        {
            get { return groupName; }
            set
            {
                groupName = value;
                // List validation runs only when the list is non-empty. Empty text gives "Name
                // cannot be empty."; a case-insensitive match gives "Name already exists.", for
                // example "Level 1" against an existing "level 1".
                if (_names != null && _names.Count > 0)
                {
                    ClearErrors(nameof(GroupName));
                    if (string.IsNullOrEmpty(value))
                    {
                        AddError(nameof(GroupName), "Name cannot be empty.");
                    }
                    else if (_names.Any(name => string.Equals(name, groupName, StringComparison.OrdinalIgnoreCase)))
                    {
                        AddError(nameof(GroupName), "Name already exists.");
                    }
                }
                RaisePropertyChanged(nameof(GroupName));
            }
        }

        private bool _groupNameIsFocused { get; set; }

        public bool GroupNameIsFocused
        {
            get { return _groupNameIsFocused; }
            // Assigning the current value first flips it and notifies, so setting true while
            // already true still yields a false-then-true change that bound focus behaviour can
            // react to.
            set
            {
                if (_groupNameIsFocused == value)
                {
                    _groupNameIsFocused = !value;
                    RaisePropertyChanged(nameof(GroupNameIsFocused));
                }
                _groupNameIsFocused = value;
                RaisePropertyChanged(nameof(GroupNameIsFocused));
            }
        }

        private string title { get; set; }

        public string Title
        {
            get { return title; }
        }

        private bool? _dialogResult = null;

        public bool? DialogResult
        {
            get { return _dialogResult; }
            set
            {
                _dialogResult = value;
                RaisePropertyChanged(nameof(DialogResult));
            }
        }

        public ICommand CmdOK
        {
            get
            {
                if (_cmdOK == null)
                {
                    _cmdOK = new RelayCommand(p => OkClick());
                }
                return _cmdOK;
            }
        }

        /// <summary>
        /// The check function runs first; a false result or any stored validation error leaves
        /// DialogResult unchanged and refocuses the name box.
        /// </summary>
        private void OkClick()
        {
            if (checkFunc != null)
            {
                if (!checkFunc(GroupName))
                {
                    GroupNameIsFocused = true; return;
                }
            }
            if (HasErrors) 
            {
                GroupNameIsFocused = true;return;
            };
            DialogResult = true;
        }
    }
}
