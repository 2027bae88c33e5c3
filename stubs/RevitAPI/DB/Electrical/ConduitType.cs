// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB.Electrical
{
    public class ConduitType : ElementType
    {
        private ConduitType(Document document) : base(document)
        {
        }

        public bool IsWithFitting => StoredValues.Get<bool>(this);
    }
}
