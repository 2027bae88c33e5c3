// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>An element whose shape is geometry handed to it, in a model category.</summary>
    public class DirectShape : Element
    {
        private List<GeometryObject> shape = new List<GeometryObject>();

        private DirectShape(Document document, ElementId categoryId) : base(document)
        {
            Category = Category.GetCategory(document, categoryId);
        }

        public static bool IsValidCategoryId(ElementId categoryId, Document document) =>
            Category.GetCategory(document, categoryId) is Category c && c.CategoryType == CategoryType.Model && c.Parent == null;

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            if (!IsValidCategoryId(categoryId, document)) throw new Exceptions.ArgumentException("The category cannot hold a DirectShape.");
            return new DirectShape(document, categoryId);
        }

        public void SetShape(IList<GeometryObject> shape)
        {
            Document.CheckModifiable("DirectShape.SetShape");
            var old = this.shape;
            Document.Record(() => this.shape = old, this);
            this.shape = shape.ToList();
        }
    }
}
