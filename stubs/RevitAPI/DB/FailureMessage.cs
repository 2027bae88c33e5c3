// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A warning kept by a document; the stand-in posts none.</summary>
    public class FailureMessage
    {
        private readonly string description;
        private readonly ICollection<ElementId> failing, additional;

        internal FailureMessage(string description, ICollection<ElementId> failing, ICollection<ElementId> additional)
        {
            this.description = description;
            this.failing = failing;
            this.additional = additional;
        }

        public string GetDescriptionText() => description;

        public ICollection<ElementId> GetFailingElements() => failing;

        public ICollection<ElementId> GetAdditionalElements() => additional;

        public FailureSeverity GetSeverity() => FailureSeverity.Warning;
    }
}
