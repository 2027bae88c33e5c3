// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>A schedule placed on a sheet at a point; where its table's edges land depends on drawing it, which is Revit's work.</summary>
    public class ScheduleSheetInstance : Element
    {
        private ScheduleSheetInstance(Document document) : base(document)
        {
        }

        public ElementId ScheduleId { get; private set; }
        public ViewportRotation Rotation { get; set; }
        public bool IsTitleblockRevisionSchedule => false;

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            var instance = new ScheduleSheetInstance(document) { ScheduleId = scheduleId, Location = new LocationPoint { Point = origin } };
            instance.OwnerViewId = viewSheetId;
            return instance;
        }
    }
}
