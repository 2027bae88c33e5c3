/*
 * Holds one editable graphic row (name, file name and owning group Id) and validates its name on
 * every change, the same way as the group model, with uniqueness decided by the FuncIsNameUnique
 * callback.
 */
using ZallaNix.UIForm.Custom;
using ZallaNix.Utilities.Extensions;
using static ZallaNix.OneLineDiagram.EquipmentGraphics;
using System;

namespace ZallaNix.UIForm
{
    public class OneLineGraphicsModel : NotifyDataErrorInfoBase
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

        private int _groupId;
        public int GroupId
        {
            get
            {
                return _groupId;
            }
            set
            {
                _groupId = value;
                RaisePropertyChanged("GroupId");
            }
        }

        private string _fileName;
        public string FileName
        {
            get
            {
                return _fileName;
            }
            set
            {
                _fileName = value;
                RaisePropertyChanged("FileName");
            }
        }

        public OneLineGraphicsModel()
        {
        }

        /// <summary>
        /// This constructor does not set FuncIsNameUnique, so the name here is checked only for
        /// being empty.
        /// </summary>
        public OneLineGraphicsModel(OneLine graphic)
        {
            Name = graphic.Name;
            GroupId = graphic.GroupId;
            FileName = graphic.File;
        }

        /// <summary>
        /// Lets the graphic appear as its name wherever it is turned into text.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        #region Validation

        private void ValidateName()
        {
            ClearErrors("Name");

            // The trimmed name is validated, so a name of spaces counts as empty; errors are reset
            // first so a corrected name clears them.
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
