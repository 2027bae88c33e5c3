// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Each plane of a plan's view range: a level (or one of the relative ids below) and an offset from it.</summary>
    public class PlanViewRange
    {
        private readonly Dictionary<PlanViewPlane, (ElementId Level, double Offset)> planes = new Dictionary<PlanViewPlane, (ElementId, double)>();

        internal PlanViewRange()
        {
        }

        internal PlanViewRange(PlanViewRange other)
        {
            planes = new Dictionary<PlanViewPlane, (ElementId, double)>(other.planes);
        }

        public static ElementId Current { get; } = new ElementId(-1000001L);
        public static ElementId LevelAbove { get; } = new ElementId(-1000002L);
        public static ElementId LevelBelow { get; } = new ElementId(-1000003L);
        public static ElementId Unlimited { get; } = new ElementId(-1000004L);

        public ElementId GetLevelId(PlanViewPlane planViewPlane) => planes.TryGetValue(planViewPlane, out var p) ? p.Level : Current;

        public void SetLevelId(PlanViewPlane planViewPlane, ElementId levelId) => planes[planViewPlane] = (levelId, GetOffset(planViewPlane));

        public double GetOffset(PlanViewPlane planViewPlane) => planes.TryGetValue(planViewPlane, out var p) ? p.Offset : 0;

        public void SetOffset(PlanViewPlane planViewPlane, double offset) => planes[planViewPlane] = (GetLevelId(planViewPlane), offset);
    }
}
