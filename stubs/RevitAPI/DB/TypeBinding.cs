// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>Every type (ElementType) of the categories gets the parameter.</summary>
    public class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categories) : base(categories)
        {
        }
    }
}
