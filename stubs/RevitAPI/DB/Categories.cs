// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A document's categories: one per BuiltInCategory (INVALID excepted), each with its subcategories.</summary>
    public class Categories : IEnumerable<Category>
    {
        private readonly Document document;
        private readonly Dictionary<BuiltInCategory, Category> categories;

        internal Categories(Document document)
        {
            this.document = document;
            // Every BuiltInCategory value is given a category here, whatever the document; Revit's
            // Categories holds only the categories its document actually has.
            categories = Enum.GetValues(typeof(BuiltInCategory)).Cast<BuiltInCategory>().Where(c => c != BuiltInCategory.INVALID)
                .ToDictionary(c => c, c => new Category(document, c));
        }

        public Category get_Item(BuiltInCategory categoryId) =>
            categories.TryGetValue(categoryId, out var c) ? c : null;

        [System.Runtime.CompilerServices.IndexerName("Indexer")]

        public Category this[BuiltInCategory categoryId] => get_Item(categoryId);

        public Category NewSubcategory(Category parentCategory, string name)
        {
            document.CheckModifiable("Categories.NewSubcategory");
            if (!parentCategory.CanAddSubcategory || parentCategory.SubCategories.Contains(name))
                throw new Exceptions.ArgumentException("Cannot add the subcategory '" + name + "'.", nameof(name));
            var sub = new Category(document, parentCategory, name, document.NewId());
            parentCategory.SubCategories.Add(sub);
            new GraphicsStyle(document, sub, GraphicsStyleType.Projection);
            new GraphicsStyle(document, sub, GraphicsStyleType.Cut);
            document.Record(() => parentCategory.SubCategories.Remove(sub));
            return sub;
        }

        public IEnumerator<Category> GetEnumerator() => categories.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
