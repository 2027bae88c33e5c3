// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>A tag of a room, area or space.</summary>
    public abstract class SpatialElementTag : Element
    {
        protected SpatialElementTag(Document document) : base(document)
        {
        }

        public bool HasLeader { get; set; }
        public SpatialElementTagOrientation TagOrientation { get; set; }
    }
}
