// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class ScheduleField
    {
        private readonly string name;

        internal ScheduleField(ScheduleFieldId fieldId, SchedulableField source, string name)
        {
            FieldId = fieldId;
            FieldType = source.FieldType;
            ParameterId = source.ParameterId;
            this.name = name;
            ColumnHeading = name;
        }

        public ScheduleFieldId FieldId { get; }
        public ScheduleFieldType FieldType { get; }
        public ElementId ParameterId { get; }
        public string ColumnHeading { get; set; }
        public bool IsHidden { get; set; }
        public ScheduleFieldDisplayType DisplayType { get; set; }

        public string GetName() => name;

        /// <summary>Which fields can total depends on Revit's knowledge of the parameter.</summary>
        public bool CanTotal() => throw new System.NotSupportedException("ScheduleField.CanTotal");

        public ForgeTypeId GetSpecTypeId() => throw new System.NotSupportedException("ScheduleField.GetSpecTypeId");
    }
}
