using System;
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
            set { if (_name != value) { _name = value; RaisePropertyChanged("Name"); } }
        }

        [TsvColumnName("sFeederIdGraphic")]
        public string FeederIdGraphic { get; set; } = "";

        [TsvColumnName("sFeederIdType")]
        public string FeederIdType { get; set; } = "";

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

        /// <summary>A copy to edit without touching this group.</summary>
        public FeederTagGroupModel DeepCopy() => (FeederTagGroupModel)MemberwiseClone();

        public override string ToString() => Name;

        public override bool Equals(object obj) => Equals(obj as FeederTagGroupModel);

        public override int GetHashCode() => IxFeederTagGroup.GetHashCode();

        public bool Equals(FeederTagGroupModel other) =>
            other != null && (IxFeederTagGroup == other.IxFeederTagGroup || (Name != null && Name == other.Name));
    }
}
