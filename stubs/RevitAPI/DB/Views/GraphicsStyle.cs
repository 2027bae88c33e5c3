// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>How a category (or subcategory) draws in projection or in cut.</summary>
    public class GraphicsStyle : Element
    {
        public GraphicsStyle(Document document, Category category, GraphicsStyleType graphicsStyleType) : base(document)
        {
            GraphicsStyleCategory = category;
            GraphicsStyleType = graphicsStyleType;
            Name = category.Name;
        }

        public Category GraphicsStyleCategory { get; }
        public GraphicsStyleType GraphicsStyleType { get; }
    }
}
