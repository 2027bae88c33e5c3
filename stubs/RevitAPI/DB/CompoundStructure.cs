// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>The layers of a floor, wall or roof type.</summary>
    public class CompoundStructure
    {
        private CompoundStructure(double width)
        {
            Width = width;
        }

        internal double Width { get; }

        public EndCapCondition EndCap { get; set; }

        public OpeningWrappingCondition OpeningWrapping { get; set; }

        public double GetWidth() => Width;

        public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment layerFunction, double width, ElementId materialId) =>
            new CompoundStructure(width);
    }
}
