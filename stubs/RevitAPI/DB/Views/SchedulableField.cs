// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Made only by ScheduleDefinition.GetSchedulableFields, which needs Revit's knowledge of each category's parameters.</summary>
    public class SchedulableField
    {
        internal SchedulableField()
        {
        }

        public ScheduleFieldType FieldType { get; }
        public ElementId ParameterId { get; }

        public string GetName(Document document) => throw new NotSupportedException("SchedulableField.GetName");
    }
}
