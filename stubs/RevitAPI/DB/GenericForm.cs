// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>A solid or void form of a family.</summary>
    public abstract class GenericForm : Element
    {
        protected GenericForm(Document document, bool isSolid) : base(document)
        {
            IsSolid = isSolid;
        }

        public bool IsSolid { get; }
    }
}
