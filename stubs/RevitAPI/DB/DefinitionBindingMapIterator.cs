// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> entries;
        private int index = -1;

        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> entries)
        {
            this.entries = entries;
        }

        public bool MoveNext() => ++index < entries.Count;

        public Definition Key => entries[index].Key;

        public object Current => entries[index].Value;
    }
}
