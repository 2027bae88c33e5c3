// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A project's cable tray sizes; a project holds those added to it.</summary>
    public class CableTraySizes : IEnumerable<MEPSize>
    {
        private static readonly ConditionalWeakTable<Document, CableTraySizes> all = new ConditionalWeakTable<Document, CableTraySizes>();
        private readonly Document document;
        private readonly List<MEPSize> sizes = new List<MEPSize>();

        private CableTraySizes(Document document)
        {
            this.document = document;
        }

        public static CableTraySizes GetCableTraySizes(Document document) => all.GetValue(document, d => new CableTraySizes(d));

        public void AddSize(MEPSize size)
        {
            document.CheckModifiable("CableTraySizes.AddSize");
            sizes.Add(size);
            document.Record(() => sizes.Remove(size));
        }

        public void RemoveSize(MEPSize size)
        {
            document.CheckModifiable("CableTraySizes.RemoveSize");
            int i = sizes.IndexOf(size);
            if (i < 0) return;
            sizes.RemoveAt(i);
            document.Record(() => sizes.Insert(i, size));
        }

        public IEnumerator<MEPSize> GetEnumerator() => sizes.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
