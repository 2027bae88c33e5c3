// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>A type of a loaded family.</summary>
    public class FamilySymbol : ElementType
    {
        internal FamilySymbol(Document document, Family family) : base(document)
        {
            Family = family;
            Category = family.FamilyCategory;
        }

        public Family Family { get; }

        public override string FamilyName => Family.Name;

        public bool IsActive { get; private set; }

        public void Activate()
        {
            Document.CheckModifiable("FamilySymbol.Activate");
            IsActive = true;
        }

        internal override bool DependsOn(ElementId id) => Family.Id == id;
    }
}
