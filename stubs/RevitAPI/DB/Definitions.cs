// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Definitions : IEnumerable<Definition>
    {
        private readonly List<ExternalDefinition> definitions = new List<ExternalDefinition>();
        private readonly DefinitionGroup group;

        internal Definitions(DefinitionGroup group)
        {
            this.group = group;
        }

        [System.Runtime.CompilerServices.IndexerName("Indexer")]
        public Definition this[string name] => get_Item(name);

        public Definition get_Item(string name) => definitions.FirstOrDefault(d => d.Name == name);

        /// <summary>
        /// Revit writes a created definition straight into the shared-parameter file; here it is
        /// only added to this in-memory list.
        /// </summary>
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (get_Item(options.Name) != null) throw new Exceptions.ArgumentException("A definition named '" + options.Name + "' already exists.", nameof(options));
            var definition = new ExternalDefinition(options, group);
            definitions.Add(definition);
            return definition;
        }

        public IEnumerator<Definition> GetEnumerator() => definitions.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
