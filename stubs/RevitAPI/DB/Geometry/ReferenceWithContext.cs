// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>Made only by ReferenceIntersector.Find, which the stand-in does not support.</summary>
    public abstract class ReferenceWithContext
    {
        public abstract double Proximity { get; }

        public abstract Reference GetReference();
    }
}
