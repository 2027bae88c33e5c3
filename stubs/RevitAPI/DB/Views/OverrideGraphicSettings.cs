// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>Graphic overrides a view applies; the stand-in draws nothing, so each setter only returns the settings.</summary>
    public class OverrideGraphicSettings
    {
        public OverrideGraphicSettings SetHalftone(bool halftone) { return this; }
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { return this; }
        public OverrideGraphicSettings SetProjectionLineWeight(int lineWeight) { return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { return this; }
        public OverrideGraphicSettings SetCutLineWeight(int lineWeight) { return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId) { return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { return this; }
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency) { return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId fillPatternId) { return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { return this; }
    }
}
