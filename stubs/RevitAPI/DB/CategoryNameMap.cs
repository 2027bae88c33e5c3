// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Categories by name.</summary>
    public class CategoryNameMap : IEnumerable<Category>
    {
        private readonly List<Category> categories = new List<Category>();

        internal void Add(Category category) => categories.Add(category);

        internal void Remove(Category category) => categories.Remove(category);

        public bool Contains(string name) => categories.Any(c => c.Name == name);

        public Category get_Item(string name) => categories.FirstOrDefault(c => c.Name == name);

        public IEnumerator<Category> GetEnumerator() => categories.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
