// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The document's project parameters: which definition is bound to which categories. Elements
    /// of those categories carry the parameter (instances for an InstanceBinding, types for a TypeBinding).
    /// </summary>
    public class BindingMap : IEnumerable
    {
        private readonly Document document;
        private readonly List<KeyValuePair<Definition, Binding>> entries = new List<KeyValuePair<Definition, Binding>>();

        internal BindingMap(Document document)
        {
            this.document = document;
        }

        /// <summary>A shared definition from a file stands for the document's definition with the same GUID.</summary>
        private Definition Key(Definition definition)
        {
            if (definition is ExternalDefinition)
                return SharedParameterElement.Lookup(document, definition.SharedGuid.Value)?.GetDefinition();
            return definition;
        }

        private int IndexOf(Definition definition)
        {
            var key = Key(definition);
            return key == null ? -1 : entries.FindIndex(e => e.Key == key);
        }

        public bool Contains(Definition key) => IndexOf(key) >= 0;

        public Binding get_Item(Definition key)
        {
            int i = IndexOf(key);
            return i < 0 ? null : Copy(entries[i].Value);
        }

        [System.Runtime.CompilerServices.IndexerName("Indexer")]

        public Binding this[Definition key] => get_Item(key);

        public bool Insert(Definition key, Binding item) => Insert(key, item, null);

        public bool Insert(Definition key, Binding item, ForgeTypeId parameterGroup)
        {
            if (Contains(key)) return false;
            return ReInsert(key, item, parameterGroup);
        }

        public bool ReInsert(Definition key, Binding item) => ReInsert(key, item, null);

        public bool ReInsert(Definition key, Binding item, ForgeTypeId parameterGroup)
        {
            document.CheckModifiable("BindingMap.Insert");
            if (!(item is ElementBinding)) return false;
            var definition = key is ExternalDefinition ? SharedParameterElement.For(document, key).GetDefinition() : key;
            if (parameterGroup != null) definition.SetGroup(parameterGroup);
            int i = IndexOf(definition);
            var before = entries.ToList();
            document.Record(() => { entries.Clear(); entries.AddRange(before); });
            var entry = new KeyValuePair<Definition, Binding>(definition, Copy(item));
            if (i < 0) entries.Add(entry);
            else entries[i] = entry;
            return true;
        }

        public bool Remove(Definition key)
        {
            int i = IndexOf(key);
            if (i < 0) return false;
            document.CheckModifiable("BindingMap.Remove");
            var entry = entries[i];
            entries.RemoveAt(i);
            document.Record(() => entries.Insert(i, entry));
            foreach (var e in document.Elements)
            {
                var kept = e.FindParameter(entry.Key);
                if (kept == null) continue;
                e.RemoveParameter(entry.Key);
                document.Record(() => e.Restore(kept));
            }
            return true;
        }

        /// <summary>The map keeps its own copy of a binding and hands out copies: a changed category set counts once reinserted.</summary>
        private static Binding Copy(Binding binding)
        {
            var categories = new CategorySet();
            foreach (var category in ((ElementBinding)binding).Categories) categories.Insert(category);
            return binding is TypeBinding ? new TypeBinding(categories) : new InstanceBinding(categories);
        }

        public DefinitionBindingMapIterator ForwardIterator() =>
            new DefinitionBindingMapIterator(entries.Select(e => new KeyValuePair<Definition, Binding>(e.Key, Copy(e.Value))).ToList());

        public IEnumerator GetEnumerator() => entries.Select(e => Copy(e.Value)).GetEnumerator();

        /// <summary>Gives an element the bound parameters it lacks.</summary>
        internal void AddBoundParameters(Element element)
        {
            if (element.Category == null) return;
            foreach (var entry in entries)
            {
                var binding = (ElementBinding)entry.Value;
                bool fits = binding is TypeBinding ? element is ElementType : !(element is ElementType);
                if (fits && binding.Categories.Contains(element.Category) && !element.HasParameter(entry.Key))
                    element.AddParameter(entry.Key);
            }
        }
    }
}
