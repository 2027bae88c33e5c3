// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>An element's parameters by name.</summary>
    public class ParameterMap : IEnumerable<Parameter>
    {
        private readonly List<Parameter> parameters;

        internal ParameterMap(IEnumerable<Parameter> parameters)
        {
            this.parameters = new List<Parameter>(parameters);
        }

        public bool Contains(string key) => parameters.Any(p => p.Definition.Name == key);

        public Parameter get_Item(string key) => parameters.FirstOrDefault(p => p.Definition.Name == key);

        [System.Runtime.CompilerServices.IndexerName("Indexer")]

        public Parameter this[string key] => get_Item(key);

        public IEnumerator<Parameter> GetEnumerator() => parameters.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
