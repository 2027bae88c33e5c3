// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class FailureMessageAccessor
    {
        private readonly string description;
        private readonly FailureSeverity severity;
        private readonly ICollection<ElementId> failing;

        internal FailureMessageAccessor(string description, FailureSeverity severity, ICollection<ElementId> failing)
        {
            this.description = description;
            this.severity = severity;
            this.failing = failing;
        }

        public string GetDescriptionText() => description;

        public FailureSeverity GetSeverity() => severity;

        public ICollection<ElementId> GetFailingElementIds() => failing;

        public bool HasResolutions() => false;
    }
}
