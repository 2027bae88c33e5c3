// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class ElementCategoryFilter : ElementFilter
    {
        public ElementCategoryFilter(BuiltInCategory category) : this(new ElementId(category), false)
        {
        }

        public ElementCategoryFilter(BuiltInCategory category, bool inverted) : this(new ElementId(category), inverted)
        {
        }

        public ElementCategoryFilter(ElementId categoryId) : this(categoryId, false)
        {
        }

        public ElementCategoryFilter(ElementId categoryId, bool inverted) : base(inverted)
        {
            CategoryId = categoryId;
        }

        public ElementId CategoryId { get; }

        internal override bool Test(Element element) => element.Category != null && element.Category.Id == CategoryId;
    }
}
