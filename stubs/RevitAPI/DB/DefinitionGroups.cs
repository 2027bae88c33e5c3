// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly List<DefinitionGroup> groups = new List<DefinitionGroup>();

        internal DefinitionGroups()
        {
        }

        [System.Runtime.CompilerServices.IndexerName("Indexer")]
        public DefinitionGroup this[string name] => get_Item(name);

        public DefinitionGroup get_Item(string name) => groups.FirstOrDefault(g => g.Name == name);

        /// <summary>
        /// Revit writes a new group straight into the shared-parameter file; here it only joins the
        /// in-memory list.
        /// </summary>
        public DefinitionGroup Create(string name)
        {
            if (get_Item(name) != null) throw new Exceptions.ArgumentException("A group named '" + name + "' already exists.", nameof(name));
            var group = new DefinitionGroup(name);
            groups.Add(group);
            return group;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => groups.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
