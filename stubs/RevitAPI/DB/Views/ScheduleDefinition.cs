// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>The fields, filters and sorting of a schedule, held in order.</summary>
    public class ScheduleDefinition
    {
        private readonly Document document;
        private List<ScheduleField> fields = new List<ScheduleField>();
        private List<ScheduleFilter> filters = new List<ScheduleFilter>();
        private List<ScheduleSortGroupField> sortGroupFields = new List<ScheduleSortGroupField>();
        private int nextFieldId;

        internal ScheduleDefinition(Document document, ElementId categoryId)
        {
            this.document = document;
            CategoryId = categoryId;
        }

        public ElementId CategoryId { get; }
        public bool IsItemized { get; set; } = true;
        public bool ShowGrandTotal { get; set; }
        public bool ShowGrandTotalTitle { get; set; }
        public bool ShowGrandTotalCount { get; set; }

        /// <summary>Which fields a category can show is Revit's knowledge of its parameters.</summary>
        public IList<SchedulableField> GetSchedulableFields() => throw new NotSupportedException("ScheduleDefinition.GetSchedulableFields");

        internal ScheduleDefinition Copy()
        {
            var copy = (ScheduleDefinition)MemberwiseClone();
            copy.fields = fields.ToList();
            copy.filters = filters.ToList();
            copy.sortGroupFields = sortGroupFields.ToList();
            return copy;
        }

        /// <summary>
        /// In this stub SchedulableField.GetName always throws NotSupportedException, so AddField
        /// always throws and adds nothing, though nextFieldId has already moved on; Revit's
        /// AddField adds the field to the schedule and returns it.
        /// </summary>
        public ScheduleField AddField(SchedulableField schedulableField)
        {
            var field = new ScheduleField(new ScheduleFieldId(nextFieldId++), schedulableField, schedulableField.GetName(document));
            fields.Add(field);
            return field;
        }

        public int GetFieldCount() => fields.Count;

        public ScheduleField GetField(int index) => fields[index];

        public ScheduleField GetField(ScheduleFieldId fieldId) =>
            fields.FirstOrDefault(f => f.FieldId == fieldId) ?? throw new Exceptions.ArgumentException("No field has this id.", nameof(fieldId));

        public IList<ScheduleFieldId> GetFieldOrder() => fields.Select(f => f.FieldId).ToList();

        public void AddFilter(ScheduleFilter filter)
        {
            GetField(filter.FieldId);
            filters.Add(filter);
        }

        public void AddSortGroupField(ScheduleSortGroupField sortGroupField)
        {
            GetField(sortGroupField.FieldId);
            sortGroupFields.Add(sortGroupField);
        }
    }
}
