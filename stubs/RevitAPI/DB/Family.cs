// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A loadable family. In a project it comes from a family document held in memory
    /// (Document.LoadFamily): each family type becomes a FamilySymbol with the type's values.
    /// </summary>
    public class Family : Element
    {
        internal Family(Document document) : base(document)
        {
        }

        /// <summary>The family document this family was last loaded from.</summary>
        internal Document Source { get; private set; }

        /// <summary>The instance parameters every placed instance carries.</summary>
        internal List<FamilyParameter> InstanceParameters { get; } = new List<FamilyParameter>();

        /// <summary>The category its types and instances are in (the family element itself is in none).</summary>
        public Category FamilyCategory { get; set; }

        public ElementId FamilyCategoryId => FamilyCategory?.Id ?? ElementId.InvalidElementId;

        public FamilyPlacementType FamilyPlacementType { get; internal set; } = FamilyPlacementType.OneLevelBased;

        public bool IsEditable => true;

        public bool IsInPlace => false;

        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Document.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));

        internal void Load(Document familyDocument, bool overwriteParameterValues)
        {
            Source = familyDocument;
            var owner = familyDocument.OwnerFamily;
            FamilyCategory = owner.FamilyCategory == null ? null : Document.Settings.Categories.get_Item((BuiltInCategory)owner.FamilyCategory.Id.Value);
            FamilyPlacementType = owner.FamilyPlacementType;
            var manager = familyDocument.FamilyManager;
            InstanceParameters.Clear();
            InstanceParameters.AddRange(manager.Parameters.Cast<FamilyParameter>().Where(p => p.IsInstance));
            var symbols = Document.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).ToList();
            foreach (FamilyType type in manager.Types)
            {
                var symbol = symbols.FirstOrDefault(s => s.Name == type.Name);
                bool fresh = symbol == null;
                symbol ??= new FamilySymbol(Document, this) { Name = type.Name };
                if (fresh || overwriteParameterValues)
                    foreach (FamilyParameter fp in manager.Parameters)
                        if (!fp.IsInstance) type.CopyValue(fp, symbol.FindParameter(fp.Definition) ?? symbol.AddParameter(fp.Definition));
            }
        }
    }
}
