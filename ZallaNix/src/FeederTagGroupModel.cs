using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.UIForm.Custom;

namespace ZallaNix
{
    /// <summary>
    /// A feeder tag group: its name and the feeder ID graphic its tags are drawn with. Two groups
    /// are equal when their index or their name matches.
    /// </summary>
    public class FeederTagGroupModel : IDataErrorInfoTsv, IEquatable<FeederTagGroupModel>
    {
        private const string ERROR_FIELD_BLANK = "This field cannot be blank.";
        private const string ERROR_NAME_DUPLICATE = "That group already exists.";

        public FeederTagGroupModel(TsvRowMap rowMap) : base(rowMap)
        {
        }

        public FeederTagGroupModel()
        {
        }

        public bool IsCreated { get; set; } = false;

        [TsvColumnName("ixFeederTagGroup")]
        public int IxFeederTagGroup { get; set; }

        public string SxFeederTagGroup { get; set; }

        private string _name;
        [TsvColumnName("sName")]
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    ValidateName();
                    RaisePropertyChanged("Name");
                }
            }
        }

        /// <summary>
        /// The other names are those of the list the group is in (its Parent). Names are compared
        /// exactly, as FeederTagList finds groups by name.
        /// </summary>
        private void ValidateName()
        {
            ClearErrors("Name");
            if (string.IsNullOrEmpty(Name))
            {
                AddError("Name", ERROR_FIELD_BLANK);
            }
            else if (Parent is IEnumerable<FeederTagGroupModel> groups && groups.Any(a => !ReferenceEquals(a, this) && a.Name == Name))
            {
                AddError("Name", ERROR_NAME_DUPLICATE);
            }
        }

        // Both raise a change so the group grid shows a graphic picked with Edit.
        private string _feederIdGraphic = "";
        [TsvColumnName("sFeederIdGraphic")]
        public string FeederIdGraphic
        {
            get { return _feederIdGraphic; }
            set { if (_feederIdGraphic != value) { _feederIdGraphic = value; RaisePropertyChanged("FeederIdGraphic"); } }
        }

        private string _feederIdType = "";
        [TsvColumnName("sFeederIdType")]
        public string FeederIdType
        {
            get { return _feederIdType; }
            set { if (_feederIdType != value) { _feederIdType = value; RaisePropertyChanged("FeederIdType"); } }
        }

        /// <summary>Takes the first feeder ID graphic and its default type, as the document
        /// defaults of the other one-line graphics are taken.</summary>
        public void SetDefaultFamily(Document doc)
        {
            FeederIdGraphic = "";
            FeederIdType = "";
            if (OneLineDiagram.FeederGraphics.Load(doc) && OneLineDiagram.FeederGraphics.FeederIdGraphicList.Count > 0)
            {
                FeederIdGraphic = OneLineDiagram.FeederGraphics.FeederIdGraphicList.First().File;
                FeederIdType = OneLineDiagram.GetDefaultTypeFromFamily(FeederIdGraphic, doc);
            }
        }

        /// <summary>A copy to edit without touching this group: a new record, so it shares neither
        /// the errors nor the change listeners of this one.</summary>
        public FeederTagGroupModel DeepCopy() => new FeederTagGroupModel
        {
            IsCreated = IsCreated, IxFeederTagGroup = IxFeederTagGroup, SxFeederTagGroup = SxFeederTagGroup,
            Name = Name, FeederIdGraphic = FeederIdGraphic, FeederIdType = FeederIdType
        };

        /// <summary>The group's key in the document's group table: its index as text, which
        /// FeederTagList writes, deletes by and checks when it loads.</summary>
        public override string ToString() => IxFeederTagGroup.ToString();

        public override bool Equals(object obj) => Equals(obj as FeederTagGroupModel);

        public override int GetHashCode() => IxFeederTagGroup.GetHashCode();

        public bool Equals(FeederTagGroupModel other) =>
            other != null && (IxFeederTagGroup == other.IxFeederTagGroup || (Name != null && Name == other.Name));
    }
}
