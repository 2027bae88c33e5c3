// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>The detail levels a family element shows at.</summary>
    public class FamilyElementVisibility
    {
        public FamilyElementVisibility(FamilyElementVisibilityType type)
        {
        }

        public bool IsShownInCoarse { get; set; } = true;

        public bool IsShownInMedium { get; set; } = true;

        public bool IsShownInFine { get; set; } = true;
    }
}
