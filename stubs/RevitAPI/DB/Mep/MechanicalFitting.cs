// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>The MEP side of a fitting: its part type is its family's part type parameter.</summary>
    public class MechanicalFitting : MEPModel
    {
        private readonly FamilyInstance owner;

        internal MechanicalFitting(FamilyInstance owner) : base(owner)
        {
            this.owner = owner;
        }

        public PartType PartType =>
            (PartType)MepParameters.Int(owner.Symbol.Family, BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
    }
}
