// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>A type other elements are instances of.</summary>
    public class ElementType : Element
    {
        protected ElementType(Document document) : base(document)
        {
        }

        public virtual string FamilyName => GetType().Name;

        /// <summary>A copy of this type, with its parameters, under a new name.</summary>
        public virtual ElementType Duplicate(string name)
        {
            Document.CheckModifiable("ElementType.Duplicate");
            var copy = (ElementType)CopyTo(Document);
            copy.Name = name;
            return copy;
        }
    }
}
