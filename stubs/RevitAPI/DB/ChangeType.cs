// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>What kind of change fires a trigger.</summary>
    public class ChangeType
    {
        internal ChangeType(bool additions, bool modifications, bool deletions)
        {
            Additions = additions;
            Modifications = modifications;
            Deletions = deletions;
        }

        internal bool Additions { get; }
        internal bool Modifications { get; }
        internal bool Deletions { get; }
    }
}
