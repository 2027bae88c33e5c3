// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB.Electrical
{
    public class ElectricalLoadClassification : ElementType
    {
        private ElectricalLoadClassification(Document document) : base(document)
        {
        }

        public static ElectricalLoadClassification Create(Document document, string name) =>
            new ElectricalLoadClassification(document) { Name = name };

        public string Abbreviation { get => StoredValues.Get<string>(this); set => StoredValues.Set(Document, this, value); }

        public ElementId DemandFactorId { get => StoredValues.Get<ElementId>(this); set => StoredValues.Set(Document, this, value); }

        public bool Motor => StoredValues.Get<bool>(this);

        public ElementId SpaceLoadClass => StoredValues.Get<ElementId>(this);
    }
}
