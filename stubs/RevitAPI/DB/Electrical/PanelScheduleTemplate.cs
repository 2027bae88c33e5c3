// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A panel schedule template: its type and its table.</summary>
    public class PanelScheduleTemplate : Element
    {
        private PanelScheduleType type;
        private PanelScheduleData data;

        private PanelScheduleTemplate(Document document) : base(document)
        {
        }

        public static PanelScheduleTemplate Create(Document document, PanelScheduleType panelScheduleType, PanelConfiguration panelConfiguration, string name) =>
            new PanelScheduleTemplate(document)
            {
                Name = name, type = panelScheduleType, data = new PanelScheduleData { PanelConfiguration = panelConfiguration }
            };

        /// <summary>Which layouts a schedule type takes is Revit's rule.</summary>
        public static bool IsValidPanelConfiguration(PanelScheduleType panelScheduleType, PanelConfiguration panelConfiguration) =>
            throw new NotSupportedException("PanelScheduleTemplate.IsValidPanelConfiguration");

        public bool IsDefault { get; internal set; }

        public PanelScheduleType GetPanelScheduleType() => type;

        public PanelScheduleData GetTableData() => data;

        public void SetTableData(PanelScheduleData tableData)
        {
            Document.CheckModifiable("PanelScheduleTemplate.SetTableData");
            var old = data;
            Document.Record(() => data = old);
            data = tableData;
        }

        public TableSectionData GetSectionData(SectionType sectionType) => data.GetSectionData(sectionType);

        public void CopyFrom(Document sourceDocument, PanelScheduleTemplate sourceTemplate)
        {
            Document.CheckModifiable("PanelScheduleTemplate.CopyFrom");
            var (oldType, oldData) = (type, data);
            Document.Record(() => (type, data) = (oldType, oldData));
            type = sourceTemplate.type;
            data = sourceTemplate.data.Copy();
        }
    }
}
