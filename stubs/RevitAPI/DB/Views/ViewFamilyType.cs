// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class ViewFamilyType : ElementType
    {
        public ViewFamilyType(Document document, ViewFamily viewFamily) : base(document)
        {
            ViewFamily = viewFamily;
        }

        public ViewFamily ViewFamily { get; }
    }
}
