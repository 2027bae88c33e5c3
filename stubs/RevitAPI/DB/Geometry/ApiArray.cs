// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    /// <summary>The shared body of the API's array classes: an ordered list with Size, Append and get_Item.</summary>
    public abstract class ApiArray<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();

        public int Size => items.Count;

        public bool IsEmpty => items.Count == 0;

        [IndexerName("Index")]
        public T this[int index] => items[index];

        public T get_Item(int index) => items[index];

        public void Append(T item) => items.Add(item);

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
