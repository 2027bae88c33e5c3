/*
 * Holds the group name being typed into the dialog and its validation state. There are two ways to
 * validate. With a list of existing names, each assignment to GroupName sets or clears errors.
 * With a check function, the name is tested only when OK runs. OK sets DialogResult to true only
 * when the name passes both the function and the error check; otherwise it asks for focus back on
 * the name box.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using OneLineDiagram;

namespace ZallaNix.UIForm
{
    public class NewGroupViewModel : Custom.NotifyDataErrorInfoBase
    {
        public string Title => title;
        private System.Windows.Input.ICommand _cmdOK;
        public string GroupNameLabel { get; set; } = "Group Name:";

        public string GroupName
        {
            get => groupName;
            set
            {
                groupName = value;
                // Without a non-empty name list no errors are recorded here. The comparison
                // ignores case: with "Main" in the list, typing "main" gives "Name already
                // exists."
                if (_names != null && _names.Count > 0)
                {
                    ClearErrors(nameof(GroupName));
                    if (String.IsNullOrEmpty(value))
                    {
                        AddError(nameof(GroupName), "Name cannot be empty.");
                    }
                    else if (_names.Any(name => string.Equals(name, groupName, StringComparison.OrdinalIgnoreCase)))
                    {
                        AddError(nameof(GroupName), "Name already exists.");
                    }
                }
                this.RaisePropertyChanged(nameof(GroupName));
            }
        }

        private bool _groupNameIsFocused { get; set; }
        public bool GroupNameIsFocused
        {
            get => this._groupNameIsFocused;
            set
            {
                // When the new value equals the current one, the flag is first flipped and
                // announced, so a bound view sees a change and can move focus again. The real
                // value is then set and announced.
                if (this._groupNameIsFocused == value)
                {
                    this._groupNameIsFocused = !value;
                    this.RaisePropertyChanged(nameof(this.GroupNameIsFocused));
                }

                this._groupNameIsFocused = value;
                this.RaisePropertyChanged(nameof(this.GroupNameIsFocused));
            }
        }

        private Nullable<bool> _dialogResult = null;
        public Nullable<bool> DialogResult
        {
            get => this._dialogResult;
            set
            {
                this._dialogResult = value;
                this.RaisePropertyChanged(nameof(this.DialogResult));
            }
        }

        public System.Windows.Input.ICommand CmdOK
        {
            get
            {
                if (this._cmdOK == null)
                {
                    this._cmdOK = new RelayCommand(p => this.OkClick());
                }
                return this._cmdOK;
            }
        }
        private void OkClick()
        {
            // A false result from checkFunc keeps the dialog open with focus back on the name, and
            // DialogResult stays unchanged.
            if(checkFunc != null && !checkFunc(GroupName))
            {
                GroupNameIsFocused = true;
                return; // Need to rename
            }
            else if(this.HasErrors)
            {
                GroupNameIsFocused = true;
                return;
            }
            else
            {
                this.DialogResult = true;
            }
        }

        private Func<string, bool> checkFunc { get; set; }
        private string title { get; set; }
        private string groupName { get; set; }
        private List<string> _names { get; set; }
        public NewGroupViewModel(string title, Func<string, bool> checkFunc, string initName)
        {
            this.title = title;
            this.checkFunc = checkFunc;
            // Assigned to the field directly, which bypasses the property's validation.
            this.groupName = initName;
            this.GroupNameIsFocused = true;
        }

        public NewGroupViewModel(string title, List<string> names, string initName)
        {
            this._names = names;
            this.title = title;
            // Assigned through the property, so the initial name is checked against the list
            // straight away.
            this.GroupName = initName;
            this.GroupNameIsFocused = true;
        }
    }
}
