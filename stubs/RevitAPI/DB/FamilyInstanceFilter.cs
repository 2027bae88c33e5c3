// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>Instances of one family type.</summary>
    public class FamilyInstanceFilter : ElementFilter
    {
        private readonly ElementId symbolId;

        public FamilyInstanceFilter(Document document, ElementId familySymbolId) : base(false)
        {
            symbolId = familySymbolId;
        }

        internal override bool Test(Element element) => element is FamilyInstance && element.GetTypeId() == symbolId;
    }
}
