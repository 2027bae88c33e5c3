// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class DimensionType : ElementType
    {
        public DimensionType(Document document, DimensionStyleType styleType) : base(document)
        {
            StyleType = styleType;
        }

        public DimensionStyleType StyleType { get; }
    }
}
