// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class MEPSystemType : ElementType
    {
        private MEPSystemType(Document document) : base(document)
        {
        }

        public MEPSystemClassification SystemClassification => StoredValues.Get<MEPSystemClassification>(this);
    }
}
