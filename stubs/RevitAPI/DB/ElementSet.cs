// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ElementSet : IEnumerable<Element>
    {
        private readonly List<Element> elements = new List<Element>();

        public int Size => elements.Count;

        public bool IsEmpty => elements.Count == 0;

        public bool Contains(Element element) => elements.Contains(element);

        public bool Insert(Element element)
        {
            if (element == null || elements.Contains(element)) return false;
            elements.Add(element);
            return true;
        }

        public int Erase(Element element) => elements.Remove(element) ? 1 : 0;

        public void Clear() => elements.Clear();

        public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
