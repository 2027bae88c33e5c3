// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ElementSet : IEnumerable<Element>
    {
        private readonly List<Element> elements = new List<Element>();

        public int Size => elements.Count;

        public bool Insert(Element element)
        {
            if (element == null || elements.Contains(element)) return false;
            elements.Add(element);
            return true;
        }

        public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
