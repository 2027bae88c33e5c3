// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A table's sections, each a grid of cells held in memory.</summary>
    public class TableData
    {
        private readonly Dictionary<SectionType, TableSectionData> sections = new Dictionary<SectionType, TableSectionData>();

        public TableSectionData GetSectionData(SectionType sectionType)
        {
            if (!sections.TryGetValue(sectionType, out var section)) sections[sectionType] = section = new TableSectionData();
            return section;
        }

        /// <summary>Gives <paramref name="target"/> a copy of every section.</summary>
        internal void CopySectionsTo(TableData target)
        {
            foreach (var kv in sections) target.sections[kv.Key] = kv.Value.Copy();
        }
    }
}
