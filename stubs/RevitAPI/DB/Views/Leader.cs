// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>Made only by TextNote.AddLeader, which needs Revit's text layout.</summary>
    public class Leader
    {
        internal Leader()
        {
        }

        public XYZ Anchor { get; }
        public XYZ Elbow { get; set; }
        public XYZ End { get; set; }
    }
}
