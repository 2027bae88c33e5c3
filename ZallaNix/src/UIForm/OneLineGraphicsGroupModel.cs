/*
 * Holds one editable equipment group row (Id, name and group type) and validates its name on every
 * change, reporting errors through the NotifyDataErrorInfoBase error methods. Uniqueness is
 * decided by the FuncIsNameUnique callback that the owning view model supplies.
 */
using ZallaNix.UIForm.Custom;
using ZallaNix.Utilities.Extensions;
using static ZallaNix.OneLineDiagram.EquipmentGraphics;
using System;

namespace ZallaNix.UIForm
{
    public class OneLineGraphicsGroupModel : NotifyDataErrorInfoBase
    {
        public Func<string, bool> FuncIsNameUnique { get; set; }

        private string _name;
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                RaisePropertyChanged("Name");

                ValidateName();
            }
        }

        private int _id;
        public int Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
                RaisePropertyChanged("Id");
            }
        }

        private Group.GroupType _group;
        public Group.GroupType Group
        {
            get
            {
                return _group;
            }
            set
            {
                _group = value;
                // Keeps GroupName equal to the type's description, the text written to the
                // equipment file.
                GroupName = _group.GetDescription();
                RaisePropertyChanged("Group");
            }
        }

        private string _groupName;
        public string GroupName
        {
            get
            {
                return _groupName;
            }
            set
            {
                _groupName = value;
                RaisePropertyChanged("GroupName");
            }
        }
        public OneLineGraphicsGroupModel()
        {
        }

        /// <summary>
        /// This constructor does not set FuncIsNameUnique, so the Name assignment here is validated
        /// only against being empty.
        /// </summary>
        public OneLineGraphicsGroupModel(Group group)
        {
            Name = group.Name;
            Id = group.Id;
            Group = group.Type;
        }
        #region Validation

        private void ValidateName()
        {
            ClearErrors("Name");

            // Errors are cleared first so a corrected name drops its old error; the trimmed name
            // is checked, so a name of only spaces counts as empty and the callback sees the
            // trimmed text.
            string trimmedName = Name.Trim();

            if (string.IsNullOrEmpty(trimmedName))
            {
                AddError("Name", "Name cannot be empty");
            }
            else if (FuncIsNameUnique != null)
            {
                if (!FuncIsNameUnique(trimmedName))
                {
                    AddError("Name", "Name must be unique");
                }
            }
        }

        #endregion
    }
}
