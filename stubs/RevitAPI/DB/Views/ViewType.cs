// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        AreaPlan,
        CeilingPlan,
        Detail,
        DraftingView,
        DrawingSheet,
        Elevation,
        EngineeringPlan,
        FloorPlan,
        Legend,
        PanelSchedule,
        ProjectBrowser,
        Schedule,
        Section,
        SystemBrowser,
        ThreeD
    }
}
