// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class FloorType : ElementType
    {
        private CompoundStructure structure;

        internal FloorType(Document document) : base(document)
        {
            Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_Floors);
        }

        public bool IsFoundationSlab { get; internal set; }

        public CompoundStructure GetCompoundStructure() => structure;

        public void SetCompoundStructure(CompoundStructure structure)
        {
            Document.CheckModifiable("FloorType.SetCompoundStructure");
            var old = this.structure;
            Document.Record(() => this.structure = old, this);
            this.structure = structure;
        }
    }
}
