// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> categories = new List<Category>();

        public bool Contains(Category category) => category != null && categories.Any(c => c.Id == category.Id);

        public bool Insert(Category category)
        {
            if (category == null || Contains(category)) return false;
            categories.Add(category);
            return true;
        }

        public IEnumerator<Category> GetEnumerator() => categories.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
