// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A schedule's definition is stored; its rows are Revit's to compute.</summary>
    public class ViewSchedule : TableView
    {
        private ViewSchedule(Document document) : base(document, ViewType.Schedule)
        {
        }

        public ScheduleDefinition Definition { get; private set; }
        public bool IsTitleblockRevisionSchedule => false;
        public bool IsInternalKeynoteSchedule => false;

        /// <summary>
        /// Throws in this stub; Revit returns whether the category can be scheduled.
        /// </summary>
        public static bool IsValidCategoryForSchedule(ElementId categoryId) => throw new NotSupportedException("ViewSchedule.IsValidCategoryForSchedule");

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId) =>
            CreateSchedule(document, categoryId, ElementId.InvalidElementId);

        /// <summary>
        /// This stub ignores areaSchemeId and checks no category, unlike Revit, which rejects an
        /// invalid one.
        /// </summary>
        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId, ElementId areaSchemeId)
        {
            var schedule = new ViewSchedule(document);
            schedule.Definition = new ScheduleDefinition(document, categoryId);
            return schedule;
        }

        private protected override void CopyState()
        {
            base.CopyState();
            Definition = Definition.Copy();
        }

        public bool CanGroupHeaders(int top, int left, int bottom, int right) => throw new NotSupportedException("ViewSchedule.CanGroupHeaders");

        public void GroupHeaders(int top, int left, int bottom, int right, string caption) =>
            throw new NotSupportedException("ViewSchedule.GroupHeaders");
    }
}
