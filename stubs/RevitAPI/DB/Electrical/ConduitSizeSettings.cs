// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A project's conduit standards, each with its sizes; a project holds those added to it.</summary>
    public class ConduitSizeSettings : IEnumerable<KeyValuePair<string, ConduitSizes>>
    {
        private static readonly ConditionalWeakTable<Document, ConduitSizeSettings> all = new ConditionalWeakTable<Document, ConduitSizeSettings>();
        private readonly Document document;
        private readonly Dictionary<string, ConduitSizes> standards = new Dictionary<string, ConduitSizes>();

        private ConduitSizeSettings(Document document)
        {
            this.document = document;
        }

        public static ConduitSizeSettings GetConduitSizeSettings(Document document) => all.GetValue(document, d => new ConduitSizeSettings(d));

        public bool DoesConduitStandardTypeExist(string standardName) => standards.ContainsKey(standardName);

        public bool CreateConduitStandardTypeFromExisingStandardType(Document document, string newStandardName, string existingStandardName)
        {
            document.CheckModifiable("ConduitSizeSettings.CreateConduitStandardTypeFromExisingStandardType");
            if (standards.ContainsKey(newStandardName) || !standards.TryGetValue(existingStandardName, out var from)) return false;
            var copy = new ConduitSizes();
            copy.Items.AddRange(from.Items);
            standards.Add(newStandardName, copy);
            document.Record(() => standards.Remove(newStandardName));
            return true;
        }

        public void RemoveConduitStandardType(Document document, string standardName)
        {
            document.CheckModifiable("ConduitSizeSettings.RemoveConduitStandardType");
            if (!standards.TryGetValue(standardName, out var old)) return;
            standards.Remove(standardName);
            document.Record(() => standards[standardName] = old);
        }

        public void AddSize(string standardName, ConduitSize size)
        {
            document.CheckModifiable("ConduitSizeSettings.AddSize");
            if (!standards.TryGetValue(standardName, out var sizes))
            {
                standards.Add(standardName, sizes = new ConduitSizes());
                document.Record(() => standards.Remove(standardName));
            }
            sizes.Items.Add(size);
            document.Record(() => sizes.Items.Remove(size));
        }

        public void RemoveSize(string standardName, double nominalDiameter)
        {
            document.CheckModifiable("ConduitSizeSettings.RemoveSize");
            if (!standards.TryGetValue(standardName, out var sizes)) return;
            foreach (var s in sizes.Items.Where(s => s.NominalDiameter == nominalDiameter).ToList())
            {
                int i = sizes.Items.IndexOf(s);
                sizes.Items.RemoveAt(i);
                document.Record(() => sizes.Items.Insert(i, s));
            }
        }

        public IEnumerator<KeyValuePair<string, ConduitSizes>> GetEnumerator() => standards.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
