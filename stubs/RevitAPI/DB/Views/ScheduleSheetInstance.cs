// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class ScheduleSheetInstance : Element
    {
        private ScheduleSheetInstance(Document document) : base(document)
        {
        }

        public ElementId ScheduleId { get; private set; }
        public XYZ Point { get; set; }
        public ViewportRotation Rotation { get; set; }
        public bool IsTitleblockRevisionSchedule => false;

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            var instance = new ScheduleSheetInstance(document) { ScheduleId = scheduleId, Point = origin };
            instance.OwnerViewId = viewSheetId;
            return instance;
        }
    }
}
