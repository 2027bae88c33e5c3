// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A panel schedule's table: its sections' cells, and the circuit table settings as last set.</summary>
    public class PanelScheduleData : TableData
    {
        private int? slots;
        private PanelSchedulePhaseLoadType? phaseLoadType;
        private bool? phasesAsCurrents;

        public PanelConfiguration PanelConfiguration { get; set; }

        public bool IsHeaderSectionHidden { get; private set; }

        public bool IsSummarySectionHidden { get; private set; }

        public bool IsFooterSectionHidden { get; private set; }

        /// <summary>
        /// NumberOfSlots, PhaseLoadType and PhasesAsCurrents throw here until
        /// UpdateCircuitTableForTemplate has set them, unlike Revit, which returns the table's
        /// current values at any time.
        /// </summary>
        public int NumberOfSlots => slots ?? throw new NotSupportedException("PanelScheduleData.NumberOfSlots");

        public PanelSchedulePhaseLoadType PhaseLoadType => phaseLoadType ?? throw new NotSupportedException("PanelScheduleData.PhaseLoadType");

        public bool PhasesAsCurrents => phasesAsCurrents ?? throw new NotSupportedException("PanelScheduleData.PhasesAsCurrents");

        public void UpdateCircuitTableForTemplate(PanelSchedulePhaseLoadType phaseLoadType, int numberOfSlots, bool phasesAsCurrents)
        {
            this.phaseLoadType = phaseLoadType;
            slots = numberOfSlots;
            this.phasesAsCurrents = phasesAsCurrents;
        }

        internal PanelScheduleData Copy()
        {
            var copy = new PanelScheduleData
            {
                PanelConfiguration = PanelConfiguration, IsHeaderSectionHidden = IsHeaderSectionHidden, IsSummarySectionHidden = IsSummarySectionHidden,
                IsFooterSectionHidden = IsFooterSectionHidden, slots = slots, phaseLoadType = phaseLoadType, phasesAsCurrents = phasesAsCurrents
            };
            CopySectionsTo(copy);
            return copy;
        }

        public void UpdateIsSectionHidden(SectionType sectionType, bool isHidden)
        {
            if (sectionType == SectionType.Header) IsHeaderSectionHidden = isHidden;
            else if (sectionType == SectionType.Summary) IsSummarySectionHidden = isHidden;
            else if (sectionType == SectionType.Footer) IsFooterSectionHidden = isHidden;
            else throw new ArgumentException("Only the header, summary and footer can be hidden.", nameof(sectionType));
        }
    }
}
