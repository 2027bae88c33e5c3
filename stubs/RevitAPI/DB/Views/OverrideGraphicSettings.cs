// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>Graphic overrides a view applies; each setter stores its value and returns the settings.</summary>
    public class OverrideGraphicSettings
    {
        private Color projectionLineColor, cutLineColor, surfaceForegroundPatternColor, cutForegroundPatternColor;
        private int projectionLineWeight, cutLineWeight, transparency;
        private ElementId surfaceForegroundPatternId, cutForegroundPatternId;
        private bool halftone;

        public OverrideGraphicSettings SetHalftone(bool halftone) { this.halftone = halftone; return this; }
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { projectionLineColor = color; return this; }
        public OverrideGraphicSettings SetProjectionLineWeight(int lineWeight) { projectionLineWeight = lineWeight; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { cutLineColor = color; return this; }
        public OverrideGraphicSettings SetCutLineWeight(int lineWeight) { cutLineWeight = lineWeight; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId) { surfaceForegroundPatternId = fillPatternId; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { surfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency) { this.transparency = transparency; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId fillPatternId) { cutForegroundPatternId = fillPatternId; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { cutForegroundPatternColor = color; return this; }
    }
}
